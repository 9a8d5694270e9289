using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace GalbeRa {
    internal static class NotifierAccountLimits {
        internal const int MaximumAccountCount = 100;

        internal static bool IsValid(int accountIndex) {
            return accountIndex >= 0 && accountIndex < MaximumAccountCount;
        }
    }

    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Update and elevated-installer requests are checked before the single-instance mutex,
            // so these helper runs never collide with a running notifier.
            if (NotifierUpdateService.IsApplyUpdateRequest(args)) {
                return NotifierUpdateService.RunApplyUpdate(args);
            }

            if (KoreanVoiceSupport.IsElevatedInstallerRequest(args)) {
                return KoreanVoiceSupport.RunElevatedInstaller(args);
            }

            if (args != null && args.Any(delegate(string value) {
                return String.Equals(value, "--self-test", StringComparison.OrdinalIgnoreCase);
            })) {
                // Checks run in order and && stops at the first failure, so later components are
                // not verified once one fails.
                bool selfTestOk =
                    FirebaseNotificationAuthClient.VerifyForSelfTest()
                    && NotificationSessionStore.VerifyForSelfTest()
                    && FirebaseProductNotificationReceiver.VerifyForSelfTest()
                    && NotificationUserSettingsStore.VerifyForSelfTest()
                    && NotificationCursorStore.VerifyForSelfTest()
                    && NotifierClientHeartbeatService.VerifyForSelfTest()
                    && NotifierUpdateService.VerifyForSelfTest()
                    && KoreanVoiceSupport.VerifyForSelfTest()
                    && NotifierMainForm.VerifyForSelfTest();
                Console.WriteLine(selfTestOk ? "SELF-TEST OK" : "SELF-TEST FAILED");
                // Exit code 0 on success and 1 on failure lets scripts test the result without
                // parsing the console text.
                return selfTestOk ? 0 : 1;
            }

            AppContext.SetSwitch("System.Net.DisableIPv6", true);

            bool created;
            // The mutex lives in the Local namespace, so only one copy runs per user session; the
            // using block holds it until the window closes.
            using (Mutex singleInstance = new Mutex(true, @"Local\GalbeRa.v1", out created)) {
                if (!created) {
                    MessageBox.Show("알림 프로그램이 이미 실행 중입니다.", "obrimex 실시간 알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                // OR-ing in TLS 1.2 keeps any protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                try {
                    // Failures here are swallowed so leftover logins can never block startup.
                    ItemManiaLocalCredentialStore.DeleteAllLegacy();
                } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // A false result ends the program without opening the main window.
                if (!KoreanVoiceSupport.EnsureInstalledAtStartup(args)) {
                    return 0;
                }
                Application.Run(new NotifierMainForm());
                return 0;
            }
        }
    }
}

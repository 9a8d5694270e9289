using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GalbeRa
{
    /// <summary>내려받은 새 실행 파일로 기존 파일을 교체하고 다시 시작하는 도우미 실행입니다.</summary>
    internal static class NotifierUpdateService
    {
        private const string Caption = "obrimex 실시간 알림";

        /// <summary>Exactly: --apply-update processId downloadedExe targetExe.</summary>
        internal static bool IsApplyUpdateRequest(string[] args)
        {
            return args != null && args.Length == 4 && string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Waits up to 30 s for the old process, then replaces the target; the target stays as it
        /// was when the id is bad, the download is missing or the copy keeps failing (exit 1).
        /// </summary>
        internal static int RunApplyUpdate(string[] args)
        {
            int processId;
            if (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out processId))
            {
                return Fail("업데이트 요청이 올바르지 않습니다.");
            }
            string downloaded = args[2];
            string target = args[3];
            try
            {
                // Polled, since Mono's WaitForExit returns at once for a process it did not start.
                using (Process old = Process.GetProcessById(processId))
                {
                    for (int waited = 0; waited < 30000 && !old.HasExited; waited += 200) Thread.Sleep(200);
                }
            }
            catch (ArgumentException)
            {
                // 이미 종료된 프로세스입니다.
            }
            if (!File.Exists(downloaded))
            {
                return Fail("내려받은 업데이트 파일을 찾을 수 없습니다.");
            }
            // 종료 직후에는 대상 파일이 잠겨 있을 수 있어 잠시 간격을 두고 다시 시도합니다.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(downloaded, target, true);
                    break;
                }
                catch (Exception) when (attempt < 10)
                {
                    Thread.Sleep(500);
                }
                catch (Exception)
                {
                    return Fail("프로그램 파일을 교체하지 못했습니다.\r\n알림 프로그램을 모두 종료한 뒤 다시 시도해 주세요.");
                }
            }
            File.Delete(downloaded);
            Process.Start(target);
            return 0;
        }

        internal static bool VerifyForSelfTest()
        {
            return IsApplyUpdateRequest(new[] { "--APPLY-update", "42", "new.exe", "GalbeRa.exe" }) &&
                   !IsApplyUpdateRequest(new[] { "--apply-update", "42", "new.exe" }) &&
                   !IsApplyUpdateRequest(new[] { "42", "--apply-update", "new.exe", "GalbeRa.exe" }) &&
                   !IsApplyUpdateRequest(null);
        }

        private static int Fail(string message)
        {
            MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

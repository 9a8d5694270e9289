/*
 * Makes notification speech work in Korean. At startup it looks for an enabled ko-KR voice. If
 * there is none, it asks the user and relaunches this same executable elevated, with the installer
 * argument that IsElevatedInstallerRequest recognises. RunElevatedInstaller copies the Korean
 * OneCore voice tokens into the SAPI token keys and reports 0, 1 or 2. EnsureInstalledAtStartup
 * reads the child's exit code with those same meanings and shows a message. Speak reads text
 * through one shared synthesizer that is created lazily under a lock and that picks the Korean
 * voice if one exists at that moment.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Speech.Synthesis;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalbeRa
{
    /// <summary>한국어 음성 확인, 관리자 권한 설치 실행, 알림 읽기를 맡습니다.</summary>
    internal static class KoreanVoiceSupport
    {
        /// <summary>
        /// Only a whole argument counts, and case is ignored; EnsureInstalledAtStartup passes it to
        /// the elevated child.
        /// </summary>
        private const string InstallerArgument = "--install-korean-voice";
        private const string Caption = "obrimex 실시간 알림";
        /// <summary>
        /// Guards the lazy creation and every use of the synthesizer, which all Speak calls share
        /// and which nothing here disposes.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static SpeechSynthesizer synthesizer;

        internal static bool IsElevatedInstallerRequest(string[] args)
        {
            // A null array gives false. Any exact match in args gives true, so
            // "--install-korean-voice-x" does not count.
            return args != null && args.Any(delegate(string value)
            {
                return string.Equals(value, InstallerArgument, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// False only when the user cancels the question, which ends the program. A refused
        /// elevation or a failed installation still goes on without a voice.
        /// </summary>
        internal static bool EnsureInstalledAtStartup(string[] args)
        {
            // A voice that is already present skips the question, so the prompt appears only on
            // machines without one.
            if (FindKoreanVoiceName() != null) return true;
            DialogResult answer = MessageBox.Show(
                "한국어 음성이 설치되어 있지 않아 알림을 소리로 읽을 수 없습니다.\r\n관리자 권한으로 한국어 음성을 설치할까요?\r\n\r\n예: 설치   아니요: 음성 없이 계속   취소: 종료",
                Caption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return false;
            // No, or any other result except Cancel and Yes, carries on without a voice.
            if (answer != DialogResult.Yes) return true;
            try
            {
                // The runas verb with UseShellExecute asks Windows for elevation; if the user
                // refuses, Process.Start throws the Win32Exception caught below.
                var start = new ProcessStartInfo(Application.ExecutablePath, InstallerArgument)
                {
                    Verb = "runas",
                    UseShellExecute = true
                };
                using (Process installer = Process.Start(start))
                {
                    // Startup waits here until the elevated copy ends. The codes are those of
                    // RunElevatedInstaller: 1 means no Korean OneCore voice was found, and any
                    // other nonzero code is a failure.
                    installer.WaitForExit();
                    if (installer.ExitCode == 1)
                    {
                        MessageBox.Show("Windows 설정 > 시간 및 언어 > 언어에서 한국어 음성 팩을 먼저 추가해 주세요.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else if (installer.ExitCode != 0)
                    {
                        MessageBox.Show("한국어 음성 설치에 실패했습니다.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Win32Exception)
            {
                // 관리자 권한 요청을 거절하면 음성 없이 계속합니다.
            }
            return true;
        }

        /// <summary>
        /// Copies the Korean OneCore voice tokens where SAPI (System.Speech) looks, in both
        /// registry views: 0 copied, 1 none found, 2 error (e.g. not elevated). Shows nothing.
        /// </summary>
        internal static int RunElevatedInstaller(string[] args)
        {
            try
            {
                // The 64-bit view is opened explicitly, so a 32-bit process still reads the real
                // OneCore key and not one redirected to WOW6432Node.
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey source = machine.OpenSubKey(@"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens"))
                {
                    // A missing OneCore token key counts as no Korean voice at all.
                    if (source == null) return 1;
                    int copied = 0;
                    foreach (string name in source.GetSubKeyNames())
                    {
                        using (RegistryKey token = source.OpenSubKey(name))
                        using (RegistryKey attributes = token.OpenSubKey("Attributes"))
                        {
                            // Tokens without an Attributes subkey, or whose Language list lacks
                            // 412, are skipped.
                            if (attributes == null || !IsKoreanLanguage(attributes.GetValue("Language") as string)) continue;
                            // Both the native key and its WOW6432Node twin are written through the
                            // 64-bit view, so 64-bit and 32-bit SAPI clients both see the voice.
                            // CreateSubKey opens a key that already exists, so a rerun overwrites
                            // the values.
                            foreach (string target in new[] { @"SOFTWARE\Microsoft\Speech\Voices\Tokens\", @"SOFTWARE\WOW6432Node\Microsoft\SPEECH\Voices\Tokens\" })
                            {
                                using (RegistryKey copy = machine.CreateSubKey(target + name))
                                {
                                    CopyKey(token, copy);
                                }
                            }
                            // Counted once per token, not once per target key.
                            copied++;
                        }
                    }
                    return copied > 0 ? 0 : 1;
                }
            }
            catch (Exception)
            {
                // Any exception gives 2, and keys copied before the failure stay in place.
                return 2;
            }
        }

        /// <summary>Never throws and never waits: speech must not break or hold up the window.</summary>
        internal static void Speak(string text, int volume)
        {
            try
            {
                lock (SyncRoot)
                {
                    if (synthesizer == null)
                    {
                        // The voice is chosen only here, at the first call, so a Korean voice
                        // installed later is not used while this process lives. With none found,
                        // the default voice speaks.
                        synthesizer = new SpeechSynthesizer();
                        string voice = FindKoreanVoiceName();
                        if (voice != null) synthesizer.SelectVoice(voice);
                    }
                    // Clamped to 0..100: 150 becomes 100 and -5 becomes 0.
                    synthesizer.Volume = Math.Max(0, Math.Min(100, volume));
                    // SpeakAsync returns at once and queues the text behind earlier speech instead
                    // of cutting it off.
                    synthesizer.SpeakAsync(text);
                }
            }
            catch
            {
            }
        }

        internal static bool VerifyForSelfTest()
        {
            // Covers case-insensitive and whole-token argument matching, null args, and LCID
            // parsing, including that 4120 is not read as 412.
            return IsElevatedInstallerRequest(new[] { "--self-test", "--INSTALL-Korean-Voice" }) &&
                   !IsElevatedInstallerRequest(new[] { "--install-korean-voice-x" }) &&
                   !IsElevatedInstallerRequest(null) &&
                   IsKoreanLanguage("412") && IsKoreanLanguage("409;412") &&
                   !IsKoreanLanguage("409") && !IsKoreanLanguage("4120") && !IsKoreanLanguage(null);
        }

        /// <summary>A token's Language attribute is a ';'-separated list of hex LCIDs; 412 is ko-KR.</summary>
        private static bool IsKoreanLanguage(string language)
        {
            // Null becomes an empty string, which splits into one empty part and so gives false.
            // Parts are trimmed, so "409; 412" also matches.
            return (language ?? "").Split(';').Any(delegate(string part)
            {
                return string.Equals(part.Trim(), "412", StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>The name of an enabled ko-KR voice, or null; a failure counts as none.</summary>
        private static string FindKoreanVoiceName()
        {
            try
            {
                // A throwaway synthesizer is used only to list voices and is then disposed, which
                // leaves the shared one untouched.
                using (var probe = new SpeechSynthesizer())
                {
                    InstalledVoice voice = probe.GetInstalledVoices().FirstOrDefault(delegate(InstalledVoice item)
                    {
                        // Disabled voices are skipped, and the first enabled ko-KR voice in
                        // listing order wins.
                        return item.Enabled && string.Equals(item.VoiceInfo.Culture.Name, "ko-KR", StringComparison.OrdinalIgnoreCase);
                    });
                    return voice == null ? null : voice.VoiceInfo.Name;
                }
            }
            catch
            {
                return null;
            }
        }

        private static void CopyKey(RegistryKey source, RegistryKey target)
        {
            foreach (string name in source.GetValueNames())
            {
                // Reading without expansion and writing back with the source's value kind keeps
                // expandable strings exactly as they are stored.
                target.SetValue(name, source.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), source.GetValueKind(name));
            }
            // Recurses depth-first, so the whole subtree, including Attributes, is recreated under
            // the target.
            foreach (string name in source.GetSubKeyNames())
            {
                using (RegistryKey from = source.OpenSubKey(name))
                using (RegistryKey to = target.CreateSubKey(name))
                {
                    CopyKey(from, to);
                }
            }
        }
    }
}

/*
 * Checks Korean voice support on the test machine. Startup must find a Korean voice without
 * prompting. The speak volume must change how loud the WAV left in the temp System.Speech folder
 * is. The elevated installer must copy only Korean voice tokens from the OneCore token key to the
 * two classic speech token keys. The installer test writes real keys under HKEY_LOCAL_MACHINE and,
 * in a finally block, removes them along with any parents it leaves empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace GalbeRa.Tests
{
    public class KoreanVoiceSupportTests
    {
        /// <summary>
        /// Source key the installer reads; the trailing backslash lets a token name be appended
        /// directly.
        /// </summary>
        private const string OneCore = @"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\";
        /// <summary>
        /// Each Korean token must appear under both of these destination keys.
        /// </summary>
        private static readonly string[] Copies = { @"SOFTWARE\Microsoft\Speech\Voices\Tokens\", @"SOFTWARE\WOW6432Node\Microsoft\SPEECH\Voices\Tokens\" };

        [Fact]
        public void StartupFindsTheKoreanVoiceWithoutAsking()
        {
            // A question would block, so the call runs on a background thread with a time limit.
            bool result = false;
            // A background thread cannot keep the process alive if the call blocks on a question.
            var thread = new Thread(() => result = KoreanVoiceSupport.EnsureInstalledAtStartup(new string[0])) { IsBackground = true };
            thread.Start();
            // Join returns false when the call is still running after 30 seconds.
            Assert.True(thread.Join(30000), "a question was asked: no Korean voice found");
            Assert.True(result);
        }

        [Fact]
        public void SpeakingLouderWritesALouderWav()
        {
            int quiet = Peak(SpeakAndWait(20));
            int loud = Peak(SpeakAndWait(100));
            // Volume 100 must give a peak more than twice that of volume 20, and the quiet one
            // must not be silent.
            Assert.True(quiet > 0 && loud > quiet * 2, quiet + " vs " + loud);
        }

        [Fact]
        public void InstallerCopiesOnlyKoreanTokens()
        {
            RegistryKey machine = Registry.LocalMachine;
            try
            {
                // The Korean test token has a default value, a Language attribute of 412 and a
                // nested Tokens\Inner key with a DWORD, so the copy must be recursive and keep
                // value kinds.
                using (RegistryKey korean = machine.CreateSubKey(OneCore + "TestKorean"))
                {
                    korean.SetValue("", "Test Korean");
                    using (RegistryKey attributes = korean.CreateSubKey("Attributes")) attributes.SetValue("Language", "412");
                    using (RegistryKey deep = korean.CreateSubKey(@"Tokens\Inner")) deep.SetValue("Size", 7, RegistryValueKind.DWord);
                }
                // The test token with Language 409 must not be copied.
                using (RegistryKey english = machine.CreateSubKey(OneCore + @"TestEnglish\Attributes")) english.SetValue("Language", "409");

                Assert.Equal(0, KoreanVoiceSupport.RunElevatedInstaller(new[] { "--install-korean-voice" }));
                foreach (string copy in Copies)
                {
                    using (RegistryKey token = machine.OpenSubKey(copy + "TestKorean"))
                    {
                        Assert.Equal("Test Korean", token.GetValue(""));
                        Assert.Equal("412", token.OpenSubKey("Attributes").GetValue("Language"));
                        // The nested DWORD shows that keys below Attributes are copied too, with
                        // their DWORD kind kept.
                        Assert.Equal(7, token.OpenSubKey(@"Tokens\Inner").GetValue("Size"));
                    }
                    Assert.Null(machine.OpenSubKey(copy + "TestEnglish"));
                }

                DeleteWithEmptyParents(OneCore + "TestKorean");
                // Once the test Korean token is removed from the source, the same run must return
                // 1.
                Assert.Equal(1, KoreanVoiceSupport.RunElevatedInstaller(new[] { "--install-korean-voice" }));
            }
            finally
            {
                // Every key created here, including the copies, is removed whether the asserts
                // passed or not.
                DeleteWithEmptyParents(OneCore + "TestKorean");
                DeleteWithEmptyParents(OneCore + "TestEnglish");
                foreach (string copy in Copies) DeleteWithEmptyParents(copy + "TestKorean");
            }
        }

        private static string SpeakAndWait(int volume)
        {
            string folder = Path.Combine(Path.GetTempPath(), "System.Speech");
            Directory.CreateDirectory(folder);
            // Files present before speaking are excluded, so only the WAV made by this call is
            // found.
            string[] before = Directory.GetFiles(folder, "*.wav");
            KoreanVoiceSupport.Speak("안녕하세요. 새 구매 요청이 도착했습니다.", volume);
            // Polls every 100 ms for up to 300 tries, about 30 seconds.
            for (int i = 0; i < 300; i++)
            {
                string made = Directory.GetFiles(folder, "*.wav").Except(before).FirstOrDefault();
                if (made != null) return made;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no WAV written");
        }

        /// <summary>Largest absolute 16-bit PCM sample after the data chunk header.</summary>
        private static int Peak(string wav)
        {
            byte[] bytes = File.ReadAllBytes(wav);
            // The file is deleted after reading, so a later call finds only its own new WAV.
            File.Delete(wav);
            int peak = 0;
            // Casting to int before Math.Abs keeps the most negative 16-bit sample, -32768, from
            // overflowing; it becomes 32768.
            for (int i = 44; i + 1 < bytes.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(bytes, i)));
            return peak;
        }

        /// <summary>Removes the key, then each parent left with no values and no subkeys.</summary>
        private static void DeleteWithEmptyParents(string path)
        {
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
            // Each pass drops the last segment and checks that parent. For ...\Tokens\TestKorean
            // the next key checked is ...\Tokens, then ...\Voices, and the loop stops when no
            // backslash is left.
            for (int cut = path.LastIndexOf('\\'); cut > 0; cut = path.LastIndexOf('\\'))
            {
                path = path.Substring(0, cut);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    // A missing key, or one that still holds anything, ends the climb, so keys
                    // shared with real tokens stay.
                    if (key == null || key.SubKeyCount > 0 || key.ValueCount > 0) return;
                }
                Registry.LocalMachine.DeleteSubKey(path, false);
            }
        }
    }
}

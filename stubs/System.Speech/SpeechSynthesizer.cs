// Stand-in for the Windows System.Speech assembly, which Mono lacks: it hands on to Debian's
// espeak-ng and writes each utterance as a new WAV file, standing for the missing sound card.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        private static int counter;
        private string language;

        public int Volume { get; set; } = 100;

        /// <summary>One voice per row of espeak-ng's voice table; rows whose language has no culture are left out.</summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            var voices = new List<InstalledVoice>();
            string[] rows = Run("--voices").Split('\n');
            for (int i = 1; i < rows.Length; i++)
            {
                // Pty Language Age/Gender VoiceName File [Other Languages]
                string[] cells = rows[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (cells.Length < 5) continue;
                CultureInfo culture;
                try
                {
                    culture = CultureInfo.CreateSpecificCulture(cells[1]);
                }
                catch (Exception)
                {
                    continue;
                }
                voices.Add(new InstalledVoice(new VoiceInfo(cells[3], culture, cells[1])));
            }
            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            foreach (InstalledVoice voice in GetInstalledVoices())
            {
                if (voice.VoiceInfo.Name == name)
                {
                    language = voice.VoiceInfo.Language;
                    return;
                }
            }
            throw new ArgumentException("No voice named " + name, nameof(name));
        }

        /// <summary>Returns at once; espeak-ng writes System.Speech/*.wav under the temp folder, renamed into place when complete.</summary>
        public void SpeakAsync(string textToSpeak)
        {
            string folder = Path.Combine(Path.GetTempPath(), "System.Speech");
            string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" +
                Process.GetCurrentProcess().Id + "-" + Interlocked.Increment(ref counter) + ".wav");
            string arguments = (language == null ? "" : "-v " + language + " ") + "-a " + Volume * 2 + " -b 1 --stdin -w \"" + file + ".part\"";
            Task.Run(delegate
            {
                Directory.CreateDirectory(folder);
                Run(arguments, textToSpeak);
                File.Move(file + ".part", file);
            });
        }

        public void Dispose() { }

        /// <summary>Runs espeak-ng with the text, if any, on standard input as UTF-8; returns its output.</summary>
        private static string Run(string arguments, string input = null)
        {
            var start = new ProcessStartInfo("espeak-ng", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input ?? "");
                process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    public sealed class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }

        public bool Enabled { get; } = true;

        public VoiceInfo VoiceInfo { get; }
    }

    public sealed class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture, string language)
        {
            Name = name;
            Culture = culture;
            Language = language;
        }

        public string Name { get; }

        public CultureInfo Culture { get; }

        /// <summary>espeak-ng's language code, given to -v.</summary>
        internal string Language { get; }
    }
}

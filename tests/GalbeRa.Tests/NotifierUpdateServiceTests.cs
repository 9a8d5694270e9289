/*
 * Checks the apply-update run that swaps in a downloaded build. Given the id of a process that has
 * already ended, the downloaded file and the target, it must return 0. Afterwards the target must
 * hold the downloaded content, the downloaded file must be gone, and the new target must have been
 * started. All files live in a fresh temp folder that is removed at the end.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GalbeRa.Tests
{
    public class NotifierUpdateServiceTests
    {
        [Fact]
        public void ApplyUpdateReplacesTheTargetAfterTheOldProcessEnded()
        {
            // A random folder name keeps runs from sharing files.
            string folder = Path.Combine(Path.GetTempPath(), "GalbeRa-update-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                string target = Path.Combine(folder, "GalbeRa.exe");
                string downloaded = Path.Combine(folder, "GalbeRa.new.exe");
                string ran = Path.Combine(folder, "ran");
                File.WriteAllText(target, "old");
                // The new build is a script that exits at once, so starting the target is harmless.
                File.WriteAllText(downloaded, "#!/bin/sh\ntouch '" + ran + "'\n");
                // Both files need the execute bit, because the target is started after the swap.
                Process.Start("chmod", "+x '" + downloaded + "' '" + target + "'").WaitForExit();
                int id;
                // Waiting for "true" to exit gives the id of a process that has already ended, the
                // case in which the update may go ahead.
                using (Process old = Process.Start("true"))
                {
                    old.WaitForExit();
                    id = old.Id;
                }

                Assert.Equal(0, NotifierUpdateService.RunApplyUpdate(new[] { "--apply-update", id.ToString(), downloaded, target }));
                Assert.StartsWith("#!/bin/sh", File.ReadAllText(target));
                Assert.False(File.Exists(downloaded));
                // Up to 100 tries 100 ms apart, about ten seconds, for the started script to
                // create its marker file.
                for (int i = 0; i < 100 && !File.Exists(ran); i++) System.Threading.Thread.Sleep(100);
                Assert.True(File.Exists(ran), "the new target was not started");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}

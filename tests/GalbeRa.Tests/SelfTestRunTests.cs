/*
 * Runs the built exe under mono with --self-test and checks that it prints SELF-TEST OK and exits
 * with code 0 within 60 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GalbeRa.Tests
{
    public class SelfTestRunTests
    {
        [Fact]
        public void SelfTestRunPrintsOkAndExitsZero()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalbeRa.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" --self-test")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Both streams are joined, so the marker counts whichever one it was written to.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Contains("SELF-TEST OK", output);
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}

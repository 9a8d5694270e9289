/*
 * Runs the chat launcher and the account connection dialog end to end against the test server,
 * then checks the result in three places: the last line of the flow log under local app data, the
 * page list from the browser's remote-debugging endpoint, and, for the dialog, the saved account
 * mapping. Both tests need the browser executable that stubs/run puts in place. Both end by
 * killing the browser bound to the account's debugging port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace GalbeRa.Tests
{
    public class ChatLauncherTests
    {
        [Fact]
        public async Task PurchaseRequestOpensItsChatPage()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A failed launch opens a MessageBox, which would hang the run: stop here when stubs/run has
            // not put the browser in place.
            Assert.True(File.Exists(Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe")), "Run the tests through stubs/run.");
            // A sell-side event carrying a trade id and the server credential's account; the
            // opened chat page URL must carry this trade id.
            var purchase = new ProductNotificationEvent
            {
                AccountIndex = StubServer.CredentialAccountIndex,
                TradeId = "2026121400123456",
                ChatType = "sell",
                MarketplaceAccountId = StubServer.CredentialId,
                Message = "구매 요청"
            };
            try
            {
                // Run off the test's context on a pool thread, so a box on failure cannot hold the run.
                Task open = Task.Run(() => ItemManiaChatLauncher.OpenAsync(null, purchase, StubServer.SignIn(), CancellationToken.None));
                // WhenAny returns whichever task ends first, so Assert.Same passes only if the
                // launch finished within 90 seconds and the delay did not win.
                Assert.Same(open, await Task.WhenAny(open, Task.Delay(TimeSpan.FromSeconds(90))));

                string log = Path.Combine(local, "GalbeRa", "itemmania-chat-flow.log");
                // The flow log can hold earlier runs, so only its final line counts, and it must
                // end in open-complete.
                Assert.EndsWith("open-complete", File.ReadAllLines(log).Last());
                // With Proxy set to null the request goes straight to the local debugging
                // endpoint, whose JSON lists every open page target.
                string targets = new WebClient { Proxy = null }.DownloadString("http://127.0.0.1:18771/json/list");
                // The chat page for this trade, keyed by tid, must be among the open targets.
                Assert.Contains("/myroom/chat/new_chat.html?tid=" + purchase.TradeId, targets);
            }
            finally
            {
                // This runs even when an assert fails, so no browser is left on the account's
                // debugging port for the next test.
                CloseBrowser(ItemManiaChatLauncher.GetDebugPort(StubServer.CredentialAccountIndex));
            }
        }

        [Fact]
        public void AccountDialogLinksTheIdAndSignsInFromTheServerCredential()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Assert.True(File.Exists(Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe")), "Run the tests through stubs/run.");
            string log = Path.Combine(local, "GalbeRa", "itemmania-chat-flow.log");
            // The log and the mapping file are removed first, so a complete line or a linked id
            // from an earlier run cannot satisfy the checks below.
            File.Delete(log);
            File.Delete(Path.Combine(local, "GalbeRa", "itemmania-account-mappings.txt"));
            try
            {
                // WindowThread runs the dialog on its own UI thread, which is why controls are
                // only touched inside Invoke.
                using (var window = new WindowThread(() => new ItemManiaAccountConnectionDialog(
                    ItemManiaAccountMappingStore.LoadAll(), StubServer.SignIn(), CancellationToken.None)))
                {
                    window.Invoke(() =>
                    {
                        // The account id box is picked as the visible text box limited to 32
                        // characters.
                        window.Find<TextBox>(item => item.Visible && item.MaxLength == 32).Text = StubServer.CredentialId;
                        window.Find<Button>(item => item.Text == "서버 정보로 자동 로그인 확인").PerformClick();
                        return 0;
                    });
                    // Waits for any of the three end states, so an error or timeout stops the wait
                    // early and then fails the assert below.
                    window.WaitFor(() => File.Exists(log) && Regex.IsMatch(File.ReadAllText(log), "open-(complete|error|timeout)"), 60);
                }
                Assert.EndsWith("open-complete", File.ReadAllLines(log).Last());
                // The id typed in must now be stored under the credential's account index.
                Assert.Equal(StubServer.CredentialId, ItemManiaAccountMappingStore.LoadAll()[StubServer.CredentialAccountIndex]);
                string targets = new WebClient { Proxy = null }.DownloadString("http://127.0.0.1:18771/json/list");
                // With no trade given, the browser opens the chat list page instead of a trade
                // chat.
                Assert.Contains("/myroom/chat/list.html", targets);
            }
            finally
            {
                CloseBrowser(ItemManiaChatLauncher.GetDebugPort(StubServer.CredentialAccountIndex));
            }
        }

        /// <summary>
        /// Ends the browser that listens on the profile's debugging port, found by its command line.
        /// </summary>
        private static void CloseBrowser(int port)
        {
            // Each numeric folder under /proc is a running process, and its cmdline file holds the
            // arguments it was started with.
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(folder), out id)) continue;
                try
                {
                    // Only a process started with this debugging-port flag is ended, so browsers
                    // of other profiles keep running.
                    if (!File.ReadAllText(Path.Combine(folder, "cmdline")).Contains("--remote-debugging-port=" + port)) continue;
                    using (Process browser = Process.GetProcessById(id))
                    {
                        browser.Kill();
                        // Waits up to ten seconds so the port and profile are free before another
                        // test starts a browser.
                        browser.WaitForExit(10000);
                    }
                }
                catch (Exception)
                {
                    // The process ended meanwhile.
                }
            }
        }
    }
}

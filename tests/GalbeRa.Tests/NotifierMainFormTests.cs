/*
 * Drives the notifier main window through WindowThread, which builds the form on its own UI
 * thread. Run awaits form methods on that thread, Invoke reads or changes controls there, and
 * WaitFor polls until a condition holds. Controls are found by a trait instead of a name, such as
 * a text box's MaxLength or a button's text. xUnit builds a new instance per test, so the
 * constructor's reset gives each test a signed-out start with default settings. The static helpers
 * for filtering, popup slots, new-event selection, display text and account ids are tested
 * directly, without a window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace GalbeRa.Tests
{
    public class NotifierMainFormTests
    {
        /// <summary>
        /// This is the per-user folder where the window keeps settings, cursors, account mappings
        /// and legacy files.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalbeRa");

        public NotifierMainFormTests()
        {
            StubServer.ClearEvents();
            NotificationSessionStore.Delete();
            File.Delete(Path.Combine(DataFolder, "settings.json"));
            // Deleting Cursors clears whatever position the window stored between runs, so each
            // test starts with none.
            if (Directory.Exists(Path.Combine(DataFolder, "Cursors"))) Directory.Delete(Path.Combine(DataFolder, "Cursors"), true);
        }

        [Fact]
        public async Task SignedInWindowListsEventsAndAnnouncesOnlyNewOnes()
        {
            StubServer.AddEvent("첫 번째 알림");
            StubServer.AddEvent("두 번째 알림", 1, "warning");
            NotificationAuthSession session = StubServer.SignIn();
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            // WAV files already in the speech folder are counted first, since other tests may have
            // left some.
            int spokenBefore = CountSpokenLines();
            using (var window = new WindowThread(() => new NotifierMainForm()))
            {
                var form = (NotifierMainForm)window.Form;
                await window.Run(() => form.StartSessionAsync(session));
                ListView list = window.Find<ListView>(item => true);
                // Both existing events are listed, but neither opens a popup, because they were
                // there before the session started.
                Assert.Equal(2, window.Invoke(() => list.Items.Count));
                Assert.Equal(0, window.Invoke(() => Application.OpenForms.OfType<NotifierAlertForm>().Count()));

                StubServer.AddEvent("세 번째 알림");
                await window.Run(() => form.PollAsync());
                Assert.Equal(3, window.Invoke(() => list.Items.Count));
                // The newest event is at the top, and column 3 holds its display text with the
                // account prefix.
                Assert.Equal("계정 1 · 세 번째 알림", window.Invoke(() => list.Items[0].SubItems[3].Text));
                // Only the newly polled event opens an alert popup.
                Assert.Equal(1, window.Invoke(() => Application.OpenForms.OfType<NotifierAlertForm>().Count()));
            }
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (CountSpokenLines() < spokenBefore + 1 && DateTime.UtcNow < deadline) Thread.Sleep(200);
            // A further half second lets any extra announcement land, so the equality below proves
            // exactly one line was spoken.
            Thread.Sleep(500);
            Assert.Equal(spokenBefore + 1, CountSpokenLines());
            // Starting the session also sent a heartbeat.
            Assert.True(StubServer.LastHeartbeatUtc() >= before);
        }

        [Fact]
        public async Task MemoAndStatusAreSavedForTheSelectedEvent()
        {
            StubServer.AddEvent("메모 알림");
            using (var window = new WindowThread(() => new NotifierMainForm()))
            {
                var form = (NotifierMainForm)window.Form;
                await window.Run(() => form.StartSessionAsync(StubServer.SignIn()));
                ListView list = window.Find<ListView>(item => true);
                window.Invoke(() =>
                {
                    // The memo and status apply to whichever row is selected.
                    list.Items[0].Selected = true;
                    window.Find<TextBox>(item => item.Multiline).Text = "10시 거래";
                    window.Find<ComboBox>(item => true).SelectedItem = "채팅중";
                    window.Find<Button>(item => item.Text == "저장").PerformClick();
                    return 0;
                });
                // Once the save has gone through, column 2 shows the status and column 4 the memo.
                window.WaitFor(() => list.Items[0].SubItems[2].Text == "채팅중" && list.Items[0].SubItems[4].Text == "10시 거래");
            }
        }

        [Fact]
        public async Task SettingsAreLoadedIntoTheWindowAndEachChangeIsSaved()
        {
            // These settings are saved before the window opens, so the form loads them at start.
            NotificationUserSettingsStore.Save(new NotificationUserSettings { SoundEnabled = false, VoiceVolume = 40 });
            using (var window = new WindowThread(() => new NotifierMainForm()))
            {
                var form = (NotifierMainForm)window.Form;
                await window.Run(() => form.StartSessionAsync(StubServer.SignIn()));
                // The 음성 check box reflects SoundEnabled, and the track bar reflects VoiceVolume.
                Assert.False(window.Invoke(() => window.Find<CheckBox>(item => item.Text == "음성").Checked));
                Assert.Equal(40, window.Invoke(() => window.Find<TrackBar>(item => true).Value));
                // Changing a check box must save at once, with no save button involved.
                window.Invoke(() => window.Find<CheckBox>(item => item.Text == "경고").Checked = false);
            }
            NotificationUserSettings saved = NotificationUserSettingsStore.Load();
            // Only WarningEnabled changed; the loaded SoundEnabled and VoiceVolume are kept, and
            // PopupEnabled keeps its default of true.
            Assert.False(saved.WarningEnabled);
            Assert.False(saved.SoundEnabled);
            Assert.True(saved.PopupEnabled);
            Assert.Equal(40, saved.VoiceVolume);
        }

        [Fact]
        public void SignInRunsTheLicenceCheckAndKeepsTheSignInView()
        {
            using (var window = new WindowThread(() => new NotifierMainForm()))
            {
                window.Invoke(() =>
                {
                    // The email box is the one limited to 254 characters, and the password box is
                    // the one that masks its text.
                    window.Find<TextBox>(item => item.MaxLength == 254).Text = StubServer.Email;
                    window.Find<TextBox>(item => item.UseSystemPasswordChar).Text = StubServer.Password;
                    window.Find<Button>(item => item.Text == "로그인").PerformClick();
                    return 0;
                });
                window.WaitFor(() => window.Find<Label>(item => item.Text == "이 계정에는 프로그램 이용권이 등록되어 있지 않습니다.") != null);
                // A refused sign-in keeps the event list hidden.
                Assert.False(window.Invoke(() => window.Find<ListView>(item => true).Visible));
            }
            Assert.False(NotificationSessionStore.Exists());
        }

        [Fact]
        public void RememberedLoginIsRestoredAtStartAndForgottenWhenRefused()
        {
            // A remembered session makes the window try it at start, with no input.
            NotificationSessionStore.Save(StubServer.SignIn());
            using (var window = new WindowThread(() => new NotifierMainForm()))
            {
                window.WaitFor(() => window.Find<Label>(item => item.Text.StartsWith("이 계정에는 프로그램 이용권", StringComparison.Ordinal)) != null);
                // The email from the remembered session is filled back into the sign-in box.
                Assert.Equal(StubServer.Email, window.Invoke(() => window.Find<TextBox>(item => item.MaxLength == 254).Text));
            }
            Assert.False(NotificationSessionStore.Exists());
        }

        [Fact]
        public async Task ExpiredTokenIsRefreshedBeforeTheReadAndRefusalSignsOut()
        {
            NotificationAuthSession session = StubServer.SignIn();
            // The token is marked as expired a minute ago, so the session must be refreshed before
            // events are read.
            session.TokenExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
            NotificationSessionStore.Save(session);
            using (var window = new WindowThread(() => new NotifierMainForm()))
            {
                var form = (NotifierMainForm)window.Form;
                await window.Run(() => form.StartSessionAsync(session));
                Assert.False(window.Invoke(() => window.Find<ListView>(item => true).Visible));
                Assert.True(window.Invoke(() => window.Find<Label>(item => item.Text.StartsWith("이 계정에는 프로그램 이용권", StringComparison.Ordinal)).Visible));
            }
            Assert.False(NotificationSessionStore.Exists());
        }

        [Fact]
        public async Task SignOutForgetsTheLogin()
        {
            NotificationAuthSession session = StubServer.SignIn();
            NotificationSessionStore.Save(session);
            using (var window = new WindowThread(() => new NotifierMainForm()))
            {
                var form = (NotifierMainForm)window.Form;
                await window.Run(() => form.StartSessionAsync(session));
                // Signing out must bring back the sign-in button and delete the remembered
                // session.
                window.Invoke(() => { window.Find<Button>(item => item.Text == "로그아웃").PerformClick(); return 0; });
                Assert.True(window.Invoke(() => window.Find<Button>(item => item.Text == "로그인").Visible));
            }
            Assert.False(NotificationSessionStore.Exists());
        }

        [Fact]
        public void StartRemovesLegacyPasswordFilesAndOpensTheWindow()
        {
            string legacyFolder = Path.Combine(DataFolder, "ItemManiaCredentials");
            Directory.CreateDirectory(legacyFolder);
            // A file in the legacy credentials folder, which the app must delete on start.
            File.WriteAllText(Path.Combine(legacyFolder, "account-01-0123456789abcdef.bin"), "old");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalbeRa.exe");
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
            {
                try
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                    while (Directory.Exists(legacyFolder) && DateTime.UtcNow < deadline) Thread.Sleep(200);
                    Assert.False(Directory.Exists(legacyFolder));
                    // The process must still be running three seconds later, showing the window
                    // opened instead of the app exiting after the cleanup.
                    Assert.False(process.WaitForExit(3000));
                }
                finally
                {
                    // Kill runs whatever the asserts did, so no window outlives the test.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void FilterFollowsThePurchaseRequestFirstThenTheKind()
        {
            var settings = new NotificationUserSettings { PurchaseEnabled = false, SuccessEnabled = false };
            var purchase = new ProductNotificationEvent { AccountIndex = 0, TradeId = "1234567", ChatType = "sell", Kind = "warning" };
            // A purchase request is judged by PurchaseEnabled before its kind, so its warning kind
            // does not let it through.
            Assert.False(NotifierMainForm.PassesFilter(purchase, settings));
            // Plain events go by kind: warning passes, success is switched off, and information
            // passes until GeneralEnabled is turned off.
            Assert.True(NotifierMainForm.PassesFilter(new ProductNotificationEvent { Kind = "warning" }, settings));
            Assert.False(NotifierMainForm.PassesFilter(new ProductNotificationEvent { Kind = "success" }, settings));
            Assert.True(NotifierMainForm.PassesFilter(new ProductNotificationEvent { Kind = "information" }, settings));
            settings.GeneralEnabled = false;
            Assert.False(NotifierMainForm.PassesFilter(new ProductNotificationEvent { Kind = "information" }, settings));
        }

        [Fact]
        public void PopupTakesTheLowestFreeSlot()
        {
            Assert.Equal(0, NotifierMainForm.ChoosePopupSlot(new int[0]));
            // Slots 0, 1 and 3 are taken, so 2 is the lowest free one; with none taken the result
            // is 0.
            Assert.Equal(2, NotifierMainForm.ChoosePopupSlot(new[] { 0, 1, 3 }));
        }

        [Fact]
        public void OnlyEventsAfterTheStoredCursorAreNewOldestFirst()
        {
            var events = new[] { "20260801010203006-b", "20260801010203004-a", "20260801010203005-c" }
                .Select(id => new ProductNotificationEvent { EventId = id }).ToList();
            // An empty cursor returns nothing.
            Assert.Empty(NotifierMainForm.SelectNewEvents(events, ""));
            // Ids order by their leading timestamp. With the cursor at ...004-a, the events
            // ...005-c and ...006-b are newer and come oldest first, whatever their order in the
            // input.
            Assert.Equal(new[] { "20260801010203005-c", "20260801010203006-b" },
                NotifierMainForm.SelectNewEvents(events, "20260801010203004-a").Select(item => item.EventId));
        }

        [Fact]
        public void DisplayMessageNamesTheAccountOnlyForAValidIndex()
        {
            // Index 99 is shown as account 100, so labels are one-based, and index 100 gets no
            // prefix.
            Assert.Equal("계정 100 · 알림", NotifierMainForm.BuildDisplayMessage(new ProductNotificationEvent { AccountIndex = 99, Message = "알림" }));
            Assert.Equal("알림", NotifierMainForm.BuildDisplayMessage(new ProductNotificationEvent { AccountIndex = 100, Message = "알림" }));
        }

        [Fact]
        public void AccountIdentifierFallsBackToTheLearnedMapping()
        {
            string mappingFile = Path.Combine(DataFolder, "itemmania-account-mappings.txt");
            // An unreadable line is skipped: the lines after it are read, and a save keeps them.
            Directory.CreateDirectory(DataFolder);
            // The first line is not valid base64 and must be skipped without losing the account 7
            // line after it.
            File.WriteAllLines(mappingFile, new[] { "3|not base64!", "7|a2VwdC1pZA==" });
            // Saving account 5 rewrites the file, and the account 7 line must survive it.
            ItemManiaAccountMappingStore.Save(5, "mapped-id");
            try
            {
                // An id on the event wins, with its surrounding spaces trimmed.
                Assert.Equal("own-id", NotifierMainForm.ExtractAccountIdentifier(new ProductNotificationEvent { AccountIndex = 5, MarketplaceAccountId = " own-id " }));
                // With no id on the event, the learned mapping for its index is used, and an
                // unmapped index gives an empty string.
                Assert.Equal("mapped-id", NotifierMainForm.ExtractAccountIdentifier(new ProductNotificationEvent { AccountIndex = 5 }));
                Assert.Equal("", NotifierMainForm.ExtractAccountIdentifier(new ProductNotificationEvent { AccountIndex = 6 }));
                Assert.Equal("kept-id", NotifierMainForm.ExtractAccountIdentifier(new ProductNotificationEvent { AccountIndex = 7 }));
            }
            finally
            {
                File.Delete(mappingFile);
            }
        }

        private static int CountSpokenLines()
        {
            string folder = Path.Combine(Path.GetTempPath(), "System.Speech");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.wav").Length : 0;
        }
    }
}

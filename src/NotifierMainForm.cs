/*
 * Runs a Windows Forms notifier. Main first handles the update, installer and self-test arguments,
 * then allows a single instance and opens the main form. The form restores a stored session or
 * signs in, and StartSessionAsync then loads the saved settings and starts a 15-second timer that
 * drives PollAsync. Each poll refreshes an expired token, fetches recent events, records account
 * mappings and rebuilds the list. It then alerts the events after the stored per-user cursor that
 * pass the filter, advances the cursor and sends a periodic heartbeat. A per-session cancellation
 * source, the _polling guard and the _bindingControls flag keep overlapping awaits and control
 * changes made in code from interfering with each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalbeRa {
    /// <summary>
    /// One bound on account indexes, shared by the display text, the list's account column and the
    /// mapping saves in PollAsync.
    /// </summary>
    internal static class NotifierAccountLimits {
        internal const int MaximumAccountCount = 100;

        /// <summary>
        /// Accepts 0 through 99. For example, 0 and 99 pass, while -1 and 100 fail, so those events
        /// show no account number.
        /// </summary>
        internal static bool IsValid(int accountIndex) {
            return accountIndex >= 0 && accountIndex < MaximumAccountCount;
        }
    }

    /// <summary>
    /// The main window: signs in, polls the notification events, shows popups and speaks new ones,
    /// and hands the selected event to the memo, chat and account tools.
    /// </summary>
    internal sealed class NotifierMainForm : Form {
        private const string WindowTitle = "obrimex 실시간 알림";
        /// <summary>
        /// Checked on every poll, so a heartbeat goes out at most once per interval. With 15-second
        /// ticks, the real spacing can run up to one tick longer.
        /// </summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);
        private static readonly Color FieldColor = Color.FromArgb(17, 27, 43);
        private static readonly Color MutedColor = Color.FromArgb(145, 161, 185);

        private readonly FirebaseNotificationAuthClient _authClient = new FirebaseNotificationAuthClient();
        private readonly FirebaseProductNotificationReceiver _receiver = new FirebaseProductNotificationReceiver();
        private readonly NotifierClientHeartbeatService _heartbeat = new NotifierClientHeartbeatService();
        /// <summary>
        /// Started only by StartSessionAsync and stopped by SignOut or window close. Each tick
        /// calls PollAsync, which skips the tick if a poll is still running.
        /// </summary>
        private readonly System.Windows.Forms.Timer _pollTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// Open popups, kept so a new popup can take the lowest free slot and all of them can
        /// follow the main window. Each entry removes itself when its popup closes.
        /// </summary>
        private readonly List<NotifierAlertForm> _popups = new List<NotifierAlertForm>();

        private readonly Panel _signInView = new Panel();
        private readonly TextBox _emailBox = new TextBox();
        private readonly TextBox _passwordBox = new TextBox();
        private readonly Button _signInButton;
        private readonly Label _signInStatus = new Label();

        private readonly Panel _signedInView = new Panel();
        private readonly Label _accountLabel;
        private readonly Label _statusLabel = new Label();
        private readonly ListView _eventList = new ListView();
        private readonly TextBox _memoBox = new TextBox();
        private readonly ComboBox _statusBox = new ComboBox();
        private readonly Button _saveButton;
        private readonly Button _chatButton;
        private readonly CheckBox _soundBox;
        private readonly CheckBox _popupBox;
        private readonly CheckBox _purchaseBox;
        private readonly CheckBox _warningBox;
        private readonly CheckBox _successBox;
        private readonly CheckBox _generalBox;
        private readonly TrackBar _volumeBar = new TrackBar();

        /// <summary>
        /// Null means signed out. Poll, save, chat, clear and the account dialog all return early
        /// on null.
        /// </summary>
        private NotificationAuthSession _session;
        /// <summary>
        /// Replaced for every new session and cancelled on sign-out or close. Awaits that still
        /// hold an old token see the cancellation and drop their results.
        /// </summary>
        private CancellationTokenSource _sessionCancellation = new CancellationTokenSource();
        private NotificationUserSettings _settings = new NotificationUserSettings();
        /// <summary>
        /// MinValue makes the first poll of a session send a heartbeat at once.
        /// </summary>
        private DateTime _lastHeartbeatUtc = DateTime.MinValue;
        /// <summary>
        /// Guards against reentry, because timer ticks, saves and clears can each call PollAsync
        /// while an earlier poll is still awaiting.
        /// </summary>
        private bool _polling;
        /// <summary>
        /// While true, SaveSettings and ShowSelectedEvent ignore the change events that code-driven
        /// updates to checkboxes, the volume bar or the list selection raise.
        /// </summary>
        private bool _bindingControls;

        internal NotifierMainForm() {
            Text = WindowTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(780, 650);
            MinimumSize = Size;
            BackColor = Color.FromArgb(10, 17, 28); ForeColor = Color.FromArgb(238, 244, 255); Font = new Font("Malgun Gothic", 9F);

            _signInView.Bounds = ClientRectangle; _signInView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _signInView.Controls.Add(MakeLabel(WindowTitle, 230, 150, 18, true, ForeColor));
            _signInView.Controls.Add(MakeLabel("재등록 프로그램 계정으로 로그인해 주세요.", 230, 196, 9, false, MutedColor));
            _signInView.Controls.Add(MakeLabel("이메일", 230, 236, 9, true, ForeColor));
            StyleTextBox(_emailBox, new Rectangle(230, 260, 320, 30)); _emailBox.MaxLength = 254;
            _signInView.Controls.Add(_emailBox);
            _signInView.Controls.Add(MakeLabel("비밀번호", 230, 304, 9, true, ForeColor));
            StyleTextBox(_passwordBox, new Rectangle(230, 328, 320, 30)); _passwordBox.UseSystemPasswordChar = true; _passwordBox.MaxLength = 128;
            _signInView.Controls.Add(_passwordBox);
            _signInButton = MakeButton("로그인", new Rectangle(230, 378, 320, 44), Color.FromArgb(55, 111, 255));
            // SignInAsync catches its own exceptions, so this async handler reports failures in
            // the status label instead of letting them escape.
            _signInButton.Click += async delegate { await SignInAsync().ConfigureAwait(true); };
            _signInView.Controls.Add(_signInButton);
            _signInStatus.SetBounds(230, 436, 320, 60); _signInStatus.ForeColor = Color.FromArgb(242, 173, 74);
            _signInView.Controls.Add(_signInStatus);
            // Enter submits the sign-in. StartSessionAsync clears this and SignOut sets it back.
            AcceptButton = _signInButton;

            _signedInView.Bounds = ClientRectangle; _signedInView.Anchor = _signInView.Anchor; _signedInView.Visible = false;
            _signedInView.Controls.Add(MakeLabel(WindowTitle, 24, 16, 15, true, ForeColor));
            _accountLabel = MakeLabel("", 24, 52, 9, false, MutedColor);
            _signedInView.Controls.Add(_accountLabel);
            Button accountButton = MakeButton("계정 연결", new Rectangle(504, 18, 120, 34), Color.FromArgb(55, 111, 255));
            accountButton.Click += delegate { OpenAccountDialog(); };
            _signedInView.Controls.Add(accountButton);
            Button signOutButton = MakeButton("로그아웃", new Rectangle(636, 18, 120, 34), Color.FromArgb(61, 45, 54));
            // An empty message leaves the sign-in status blank after a manual sign-out.
            signOutButton.Click += delegate { SignOut(""); };
            _signedInView.Controls.Add(signOutButton);

            // Each call adds the box to the signed-in view at the given x position and wires it to
            // SaveSettings.
            _soundBox = MakeCheckBox("음성", 24); _popupBox = MakeCheckBox("팝업", 94); _purchaseBox = MakeCheckBox("구매신청", 164);
            _warningBox = MakeCheckBox("경고", 254); _successBox = MakeCheckBox("성공", 324); _generalBox = MakeCheckBox("일반", 394);
            _signedInView.Controls.Add(MakeLabel("음량", 476, 88, 9, true, ForeColor));
            _volumeBar.SetBounds(520, 80, 236, 30); _volumeBar.Minimum = 0; _volumeBar.Maximum = 100; _volumeBar.TickFrequency = 10; _volumeBar.BackColor = BackColor;
            // Each change saves at once. While StartSessionAsync sets the value, the binding flag
            // turns the save into a no-op.
            _volumeBar.ValueChanged += delegate { SaveSettings(); };
            _signedInView.Controls.Add(_volumeBar);

            _eventList.SetBounds(24, 124, 732, 300); _eventList.View = View.Details; _eventList.FullRowSelect = true; _eventList.MultiSelect = false; _eventList.HideSelection = false;
            _eventList.BackColor = FieldColor; _eventList.ForeColor = ForeColor; _eventList.BorderStyle = BorderStyle.FixedSingle;
            // Column order must match the order of SubItems added in FillList: time, account,
            // status, message, memo.
            _eventList.Columns.Add("시간", 140); _eventList.Columns.Add("계정", 50); _eventList.Columns.Add("상태", 70); _eventList.Columns.Add("내용", 300); _eventList.Columns.Add("메모", 150);
            _eventList.SelectedIndexChanged += delegate { ShowSelectedEvent(); };
            _signedInView.Controls.Add(_eventList);

            _signedInView.Controls.Add(MakeLabel("메모", 24, 436, 9, true, ForeColor));
            StyleTextBox(_memoBox, new Rectangle(24, 460, 480, 112)); _memoBox.Multiline = true; _memoBox.ScrollBars = ScrollBars.Vertical; _memoBox.MaxLength = 1000; _memoBox.Font = Font;
            _signedInView.Controls.Add(_memoBox);
            _signedInView.Controls.Add(MakeLabel("처리 상태", 520, 436, 9, true, ForeColor));
            _statusBox.SetBounds(520, 460, 236, 30); _statusBox.DropDownStyle = ComboBoxStyle.DropDownList; _statusBox.BackColor = FieldColor; _statusBox.ForeColor = ForeColor;
            // These display texts are what ShowSelectedEvent selects and what SaveSelectedAsync
            // turns back into a status through FromDisplayText.
            _statusBox.Items.AddRange(new object[] { "미확인", "채팅중", "거래 완료" });
            _signedInView.Controls.Add(_statusBox);
            _saveButton = MakeButton("저장", new Rectangle(520, 496, 114, 36), Color.FromArgb(55, 111, 255));
            _saveButton.Click += async delegate { await SaveSelectedAsync().ConfigureAwait(true); };
            _signedInView.Controls.Add(_saveButton);
            _chatButton = MakeButton("채팅", new Rectangle(642, 496, 114, 36), Color.FromArgb(45, 150, 110));
            _chatButton.Click += async delegate { await OpenChatAsync().ConfigureAwait(true); };
            _signedInView.Controls.Add(_chatButton);
            Button clearButton = MakeButton("완료 기록 삭제", new Rectangle(520, 538, 236, 34), Color.FromArgb(61, 45, 54));
            clearButton.Click += async delegate { await ClearCompletedAsync().ConfigureAwait(true); };
            _signedInView.Controls.Add(clearButton);
            _statusLabel.SetBounds(24, 586, 732, 44); _statusLabel.ForeColor = MutedColor;
            _signedInView.Controls.Add(_statusLabel);
            // With nothing selected, this clears the memo and disables the memo, status, save and
            // chat controls until a row is chosen.
            ShowSelectedEvent();

            Controls.Add(_signInView);
            Controls.Add(_signedInView);
            _pollTimer.Tick += async delegate { await PollAsync().ConfigureAwait(true); };
            Move += delegate { PositionPopups(); };
            Resize += delegate { PositionPopups(); };
            // The dark chrome needs a window handle, so it is applied on Shown. A stored session
            // is then restored before the user signs in.
            Shown += async delegate {
                NotifierWindowChrome.ApplyDark(Handle);
                await RestoreAsync().ConfigureAwait(true);
            };
            // Stopping the timer and cancelling the session keeps pending awaits from updating a
            // closed form.
            FormClosed += delegate {
                _pollTimer.Stop();
                _sessionCancellation.Cancel();
            };
        }

        /// <summary>
        /// Shows account numbers from 1. Index 2 with message M gives the account prefix with 3,
        /// then " · " and M. An index outside 0–99 returns the message alone.
        /// </summary>
        internal static string BuildDisplayMessage(ProductNotificationEvent notification) {
            return NotifierAccountLimits.IsValid(notification.AccountIndex)
                ? "계정 " + (notification.AccountIndex + 1).ToString(CultureInfo.InvariantCulture) + " · " + notification.Message
                : notification.Message;
        }

        /// <summary>
        /// The event's own marketplace ID wins; otherwise the ID this PC learned for the account.
        /// </summary>
        internal static string ExtractAccountIdentifier(ProductNotificationEvent notification) {
            // Null becomes empty and spaces are trimmed, so " seller01 " yields "seller01". If
            // nothing is left, the mapping store is checked by account index, and a missing entry
            // gives "".
            string identifier = (notification.MarketplaceAccountId ?? "").Trim();
            if (identifier.Length > 0) return identifier;
            return ItemManiaAccountMappingStore.LoadAll().TryGetValue(notification.AccountIndex, out identifier) ? identifier : "";
        }

        /// <summary>
        /// A purchase request is any event with a chat target, whatever its kind.
        /// </summary>
        internal static bool PassesFilter(ProductNotificationEvent notification, NotificationUserSettings settings) {
            // Checked before Kind, so a warning that has a chat target follows the purchase
            // setting instead of the warning setting.
            if (notification.HasChatTarget) return settings.PurchaseEnabled;
            switch (notification.Kind) {
                case "warning": return settings.WarningEnabled;
                case "success": return settings.SuccessEnabled;
                default: return settings.GeneralEnabled;
            }
        }

        /// <summary>
        /// Events after the stored read position, oldest first. Without a stored position none
        /// are new, so a first start does not replay the backlog.
        /// </summary>
        internal static List<ProductNotificationEvent> SelectNewEvents(IEnumerable<ProductNotificationEvent> events, string cursor) {
            // An empty cursor returns an empty list. The caller still saves a cursor afterward, so
            // alerts begin with the next poll.
            if (string.IsNullOrEmpty(cursor)) return new List<ProductNotificationEvent>();
            // Comparison is by ordinal string. With cursor "b" and IDs "a", "c", "b2", the result
            // is "b2" then "c".
            return events.Where(item => string.CompareOrdinal(item.EventId, cursor) > 0)
                .OrderBy(item => item.EventId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Returns the lowest non-negative slot not in use. {0, 1, 3} gives 2 and an empty set
        /// gives 0.
        /// </summary>
        internal static int ChoosePopupSlot(IEnumerable<int> usedSlots) {
            int slot = 0;
            while (usedSlots.Contains(slot)) slot++;
            return slot;
        }

        /// <summary>
        /// Sign-in and restore both hand their validated session here; it is the only way into
        /// the signed-in view.
        /// </summary>
        internal async Task StartSessionAsync(NotificationAuthSession session) {
            // The old source is cancelled before being replaced, so a poll from the previous
            // session that is still awaiting exits on its captured token.
            _sessionCancellation.Cancel();
            _sessionCancellation = new CancellationTokenSource();
            _session = session;
            // Resetting this makes the new session's first poll send a heartbeat.
            _lastHeartbeatUtc = DateTime.MinValue;
            _accountLabel.Text = session.Email + "  ·  이용권 " + (session.License.IsAdministrator
                ? "관리자"
                : session.License.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "까지");
            _settings = NotificationUserSettingsStore.Load();
            // Without this flag, setting the first checkbox would fire SaveSettings and write the
            // other controls' old values into the freshly loaded settings.
            _bindingControls = true;
            _soundBox.Checked = _settings.SoundEnabled; _popupBox.Checked = _settings.PopupEnabled;
            _purchaseBox.Checked = _settings.PurchaseEnabled; _warningBox.Checked = _settings.WarningEnabled;
            _successBox.Checked = _settings.SuccessEnabled; _generalBox.Checked = _settings.GeneralEnabled;
            // VoiceVolume must be within the bar's 0–100 range, or the TrackBar setter throws.
            _volumeBar.Value = _settings.VoiceVolume;
            _bindingControls = false;
            _statusLabel.Text = "";
            _signInView.Visible = false;
            _signedInView.Visible = true;
            // Clearing AcceptButton stops Enter from triggering the hidden sign-in button.
            AcceptButton = null;
            // The immediate poll fills the list without waiting 15 seconds for the first tick.
            _pollTimer.Start();
            await PollAsync().ConfigureAwait(true);
        }

        internal async Task PollAsync() {
            if (_polling || _session == null) return;
            _polling = true;
            // The token is captured once, so a sign-out or new session during any await below is
            // detected through this session's own token.
            CancellationToken token = _sessionCancellation.Token;
            try {
                // An expired token is refreshed and saved before use, so the next start restores
                // the newer session.
                if (DateTime.UtcNow >= _session.TokenExpiresUtc) {
                    NotificationAuthSession refreshed = await _authClient.RefreshAsync(_session, token).ConfigureAwait(true);
                    NotificationSessionStore.Save(refreshed);
                    _session = refreshed;
                }
                NotificationAuthSession session = _session;
                List<ProductNotificationEvent> events = await _receiver.GetRecentAsync(session, token).ConfigureAwait(true);
                // Drops the results if the session ended while fetching.
                if (token.IsCancellationRequested) return;
                foreach (ProductNotificationEvent item in events) {
                    // Stores each index-to-marketplace-ID pair seen, which
                    // ExtractAccountIdentifier and the account dialog later read.
                    if (NotifierAccountLimits.IsValid(item.AccountIndex) && item.MarketplaceAccountId.Length > 0) {
                        ItemManiaAccountMappingStore.Save(item.AccountIndex, item.MarketplaceAccountId);
                    }
                }
                FillList(events);
                // The cursor is stored per user. Only events after it that pass the filter pop up
                // or are spoken, oldest first.
                foreach (ProductNotificationEvent item in SelectNewEvents(events, NotificationCursorStore.Load(session.UserId))) {
                    if (!PassesFilter(item, _settings)) continue;
                    if (_settings.PopupEnabled) ShowPopup(item);
                    if (_settings.SoundEnabled) KoreanVoiceSupport.Speak(BuildDisplayMessage(item), _settings.VoiceVolume);
                }
                // Advances to the ordinally greatest ID fetched, including filtered-out events, so
                // they never alert later. An empty fetch keeps the old cursor.
                if (events.Count > 0) {
                    NotificationCursorStore.Save(session.UserId, events.Select(item => item.EventId).OrderByDescending(item => item, StringComparer.Ordinal).First());
                }
                if (DateTime.UtcNow - _lastHeartbeatUtc >= HeartbeatInterval) {
                    await _heartbeat.SendAsync(session, token).ConfigureAwait(true);
                    _lastHeartbeatUtc = DateTime.UtcNow;
                }
                _statusLabel.Text = "마지막 확인: " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            } catch (Exception exception) {
                // Once cancelled, nothing here touches the UI, since the session is already gone.
                if (token.IsCancellationRequested) return;
                // Only an auth error flagged to clear the stored session signs out. Other errors
                // just show their message, and the timer retries on the next tick.
                if (ClearsStoredSession(exception)) {
                    SignOut(exception.Message);
                } else {
                    _statusLabel.Text = exception.Message;
                }
            } finally {
                // Reset even on failure; otherwise every later poll would return at the guard.
                _polling = false;
            }
        }

        private async Task SignInAsync() {
            _signInButton.Enabled = false;
            _signInStatus.Text = "로그인 중...";
            try {
                // No session token exists yet, so sign-in cannot be cancelled by sign-out or
                // close.
                NotificationAuthSession session = await _authClient.SignInAsync(_emailBox.Text, _passwordBox.Text, CancellationToken.None).ConfigureAwait(true);
                // The session is saved before entering it, and the password is cleared only after
                // a successful sign-in.
                NotificationSessionStore.Save(session);
                _passwordBox.Clear();
                _signInStatus.Text = "";
                await StartSessionAsync(session).ConfigureAwait(true);
            } catch (Exception exception) {
                // A failed sign-in deletes the stored session only when the auth error asks for
                // it.
                if (ClearsStoredSession(exception)) NotificationSessionStore.Delete();
                _signInStatus.Text = exception.Message;
            } finally {
                _signInButton.Enabled = true;
            }
        }

        private async Task RestoreAsync() {
            // Without a stored session the sign-in view stays as it is and the button stays
            // enabled.
            if (!NotificationSessionStore.Exists()) return;
            _signInButton.Enabled = false;
            _signInStatus.Text = "저장된 로그인을 확인하는 중...";
            try {
                NotificationRememberedSession remembered = NotificationSessionStore.Load();
                // The email is filled in first, so it stays in the box even if the restore below
                // fails.
                _emailBox.Text = remembered == null ? "" : remembered.Email;
                NotificationAuthSession session = await _authClient.RestoreAsync(remembered, CancellationToken.None).ConfigureAwait(true);
                NotificationSessionStore.Save(session);
                _signInStatus.Text = "";
                await StartSessionAsync(session).ConfigureAwait(true);
            } catch (Exception exception) {
                // Stored data that cannot be decrypted or read is deleted as well, so the next
                // start does not fail the same way again.
                if (exception is CryptographicException || exception is InvalidDataException || ClearsStoredSession(exception)) {
                    NotificationSessionStore.Delete();
                }
                _signInStatus.Text = exception.Message;
            } finally {
                _signInButton.Enabled = true;
            }
        }

        /// <summary>
        /// True only for an auth exception flagged to clear the stored session. Any other exception
        /// type gives false.
        /// </summary>
        private static bool ClearsStoredSession(Exception exception) {
            NotificationAuthException authException = exception as NotificationAuthException;
            return authException != null && authException.ClearStoredSession;
        }

        /// <summary>
        /// Stops polling and cancels pending requests before deleting the stored session and
        /// nulling it, so no late result reaches the cleared view.
        /// </summary>
        private void SignOut(string message) {
            _pollTimer.Stop();
            _sessionCancellation.Cancel();
            NotificationSessionStore.Delete();
            _session = null;
            _eventList.Items.Clear();
            ShowSelectedEvent();
            _signInStatus.Text = message;
            _signedInView.Visible = false;
            _signInView.Visible = true;
            AcceptButton = _signInButton;
        }

        /// <summary>
        /// Rebuilds the list and keeps the selected event selected; the memo being typed for it
        /// is left as it is.
        /// </summary>
        private void FillList(List<ProductNotificationEvent> events) {
            // The selection is read before clearing and matched again by EventId. The binding flag
            // keeps the re-selection from overwriting a memo being typed.
            ProductNotificationEvent selected = SelectedEvent;
            _bindingControls = true;
            _eventList.BeginUpdate();
            _eventList.Items.Clear();
            foreach (ProductNotificationEvent item in events) {
                var row = new ListViewItem(item.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) { Tag = item };
                row.SubItems.Add(NotifierAccountLimits.IsValid(item.AccountIndex) ? (item.AccountIndex + 1).ToString(CultureInfo.InvariantCulture) : "");
                row.SubItems.Add(NotificationHandlingStatus.ToDisplayText(item.HandlingStatus));
                row.SubItems.Add(BuildDisplayMessage(item));
                row.SubItems.Add(item.Memo.Replace("\r\n", " "));
                _eventList.Items.Add(row);
                if (selected != null && item.EventId == selected.EventId) row.Selected = true;
            }
            _eventList.EndUpdate();
            _bindingControls = false;
            // If the selected event is gone, the editors are reset and disabled. Otherwise only
            // the chat button is refreshed, since CanOpenChat can change between polls.
            if (selected != null && SelectedEvent == null) ShowSelectedEvent();
            else _chatButton.Enabled = SelectedEvent != null && SelectedEvent.CanOpenChat;
        }

        private ProductNotificationEvent SelectedEvent {
            // Each row's Tag holds its event, set in FillList.
            get { return _eventList.SelectedItems.Count == 0 ? null : (ProductNotificationEvent)_eventList.SelectedItems[0].Tag; }
        }

        private void ShowSelectedEvent() {
            if (_bindingControls) return;
            ProductNotificationEvent selected = SelectedEvent;
            _memoBox.Text = selected == null ? "" : selected.Memo;
            // With no selection, the status box gets the display text for an empty status.
            _statusBox.SelectedItem = NotificationHandlingStatus.ToDisplayText(selected == null ? "" : selected.HandlingStatus);
            _memoBox.Enabled = _statusBox.Enabled = _saveButton.Enabled = selected != null;
            _chatButton.Enabled = selected != null && selected.CanOpenChat;
        }

        private async Task SaveSelectedAsync() {
            ProductNotificationEvent selected = SelectedEvent;
            if (selected == null || _session == null) return;
            _saveButton.Enabled = false;
            try {
                // The memo and the status chosen in the box are saved with the session token, then
                // a poll reloads the list. Errors from the poll are handled inside PollAsync and
                // do not reach this catch.
                await _receiver.SaveAnnotationAsync(_session, selected, NotificationHandlingStatus.FromDisplayText(_statusBox.Text), _memoBox.Text, _sessionCancellation.Token).ConfigureAwait(true);
                await PollAsync().ConfigureAwait(true);
            } catch (Exception exception) {
                MessageBox.Show(this, exception.Message, "메모 저장", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                // Re-enabled only if a row is still selected after the refresh.
                _saveButton.Enabled = SelectedEvent != null;
            }
        }

        private async Task OpenChatAsync() {
            ProductNotificationEvent selected = SelectedEvent;
            if (selected == null || _session == null) return;
            // The session token is passed so that signing out cancels a chat that is still
            // opening.
            await ItemManiaChatLauncher.OpenAsync(this, selected, _session, _sessionCancellation.Token).ConfigureAwait(true);
        }

        private void OpenAccountDialog() {
            if (_session == null) return;
            // The dialog gets the current mapping snapshot and the session token, runs modally,
            // and is disposed afterward.
            using (var dialog = new ItemManiaAccountConnectionDialog(ItemManiaAccountMappingStore.LoadAll(), _session, _sessionCancellation.Token)) {
                dialog.ShowDialog(this);
            }
        }

        private async Task ClearCompletedAsync() {
            if (_session == null) return;
            // The second button is the default, so pressing Enter without choosing declines the
            // deletion.
            if (MessageBox.Show(this, "거래 완료로 처리한 알림 기록을 모두 삭제할까요?", "완료 기록 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try {
                // After the deletion the list is refreshed. Failures from the deletion appear in a
                // message box.
                await _receiver.ClearCompletedAsync(_session, 0, _sessionCancellation.Token).ConfigureAwait(true);
                await PollAsync().ConfigureAwait(true);
            } catch (Exception exception) {
                MessageBox.Show(this, exception.Message, "완료 기록 삭제", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Copies every control into the shared settings object that PollAsync reads. If the file
        /// save fails, the in-memory settings stay in effect and the error shows in the status
        /// line.
        /// </summary>
        private void SaveSettings() {
            if (_bindingControls) return;
            _settings.SoundEnabled = _soundBox.Checked; _settings.PopupEnabled = _popupBox.Checked;
            _settings.PurchaseEnabled = _purchaseBox.Checked; _settings.WarningEnabled = _warningBox.Checked;
            _settings.SuccessEnabled = _successBox.Checked; _settings.GeneralEnabled = _generalBox.Checked;
            _settings.VoiceVolume = _volumeBar.Value;
            try {
                NotificationUserSettingsStore.Save(_settings);
            } catch (Exception exception) {
                _statusLabel.Text = exception.Message;
            }
        }

        private void ShowPopup(ProductNotificationEvent notification) {
            // The popup is placed relative to the main window and its screen's working area, in
            // the lowest free slot.
            var popup = new NotifierAlertForm(notification, Bounds, Screen.FromControl(this).WorkingArea,
                ChoosePopupSlot(_popups.Select(item => item.SlotIndex)));
            // Removing the popup on close frees its slot for the next one.
            popup.FormClosed += delegate { _popups.Remove(popup); };
            _popups.Add(popup);
            popup.Show();
        }

        private void PositionPopups() {
            // Called on Move and Resize so every open popup stays aligned with the main window.
            foreach (NotifierAlertForm popup in _popups) popup.PositionOverOwner(Bounds, Screen.FromControl(this).WorkingArea);
        }

        internal static bool VerifyForSelfTest() {
            // The fixture checks both the account-number prefix (index 2 shows as 3) and trimming
            // of the padded marketplace ID.
            var fixture = new ProductNotificationEvent { AccountIndex = 2, Message = "구매신청", MarketplaceAccountId = " seller01 " };
            return NotifierAlertForm.VerifyNoActivationForSelfTest()
                && ItemManiaLocalCredentialStore.VerifyForSelfTest()
                && FirebaseMarketplaceCredentialClient.VerifyForSelfTest()
                && BuildDisplayMessage(fixture) == "계정 3 · 구매신청"
                && BuildDisplayMessage(new ProductNotificationEvent { Message = "구매신청" }) == "구매신청"
                && ExtractAccountIdentifier(fixture) == "seller01";
        }

        private CheckBox MakeCheckBox(string text, int x) {
            var box = new CheckBox { Text = text, AutoSize = true, Location = new Point(x, 86), ForeColor = ForeColor, BackColor = Color.Transparent };
            box.CheckedChanged += delegate { SaveSettings(); };
            _signedInView.Controls.Add(box);
            return box;
        }

        private void StyleTextBox(TextBox box, Rectangle bounds) { box.Bounds = bounds; box.BackColor = FieldColor; box.ForeColor = ForeColor; box.BorderStyle = BorderStyle.FixedSingle; box.Font = new Font("Malgun Gothic", 11F); }
        private static Label MakeLabel(string text, int x, int y, float size, bool bold, Color color) { return new Label { Text = text, Location = new Point(x,y), AutoSize = true, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Malgun Gothic", size, bold ? FontStyle.Bold : FontStyle.Regular) }; }
        private static Button MakeButton(string text, Rectangle bounds, Color color) { Button button = new Button { Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font("Malgun Gothic", 9F, FontStyle.Bold), Cursor = Cursors.Hand }; button.FlatAppearance.BorderColor = color; return button; }
    }

    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Update and elevated-installer requests are handled before anything else and return
            // their own exit codes.
            if (NotifierUpdateService.IsApplyUpdateRequest(args)) {
                return NotifierUpdateService.RunApplyUpdate(args);
            }

            if (KoreanVoiceSupport.IsElevatedInstallerRequest(args)) {
                return KoreanVoiceSupport.RunElevatedInstaller(args);
            }

            // The self-test runs every check without showing any UI, prints the result and exits
            // with 0 on success or 1 on failure.
            if (args != null && args.Any(delegate(string value) {
                return String.Equals(value, "--self-test", StringComparison.OrdinalIgnoreCase);
            })) {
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
                return selfTestOk ? 0 : 1;
            }

            AppContext.SetSwitch("System.Net.DisableIPv6", true);

            bool created;
            // The named mutex is held for the whole run. A second instance in the same session
            // shows a notice and exits with 0.
            using (Mutex singleInstance = new Mutex(true, @"Local\GalbeRa.v1", out created)) {
                if (!created) {
                    MessageBox.Show("알림 프로그램이 이미 실행 중입니다.", "obrimex 실시간 알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                // The OR adds TLS 1.2 without removing protocols that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                try {
                    // Failure to remove old credentials is ignored, so startup continues.
                    ItemManiaLocalCredentialStore.DeleteAllLegacy();
                } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // If the voice setup check returns false, the program exits with 0 without opening
                // the form.
                if (!KoreanVoiceSupport.EnsureInstalledAtStartup(args)) {
                    return 0;
                }
                Application.Run(new NotifierMainForm());
                return 0;
            }
        }
    }
}

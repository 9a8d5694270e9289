/*
 * Holds the notifier's account-connection pieces: a credential store that keeps no passwords and
 * two dialogs that link an account index to an ID. ItemManiaLocalCredentialStore reports nothing
 * stored: Exists returns false, Load returns an empty string, and Save throws. Its Delete only
 * clears account-*.bin files from LocalApplicationData\GalbeRa\ItemManiaCredentials. Each dialog
 * writes the chosen pair into the caller's dictionary and ItemManiaAccountMappingStore, then
 * passes it to ItemManiaChatLauncher. The current dialog also passes its session and cancellation
 * token.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalbeRa
{
    /// <summary>아이템매니아 비밀번호는 메인 프로그램/서버에만 저장하고 알림 PC에 저장하지 않습니다.</summary>
    internal static class ItemManiaLocalCredentialStore
    {
        /// <summary>
        /// Guards the folder scan, file deletions and folder removal in DeleteAllLegacy.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Because this always returns false, RestoreSavedPasswordPlaceholder and
        /// DeleteSavedPassword in the connection dialog stop at their Exists check.
        /// </summary>
        internal static bool Exists(int accountIndex, string identifier) { return false; }

        /// <summary>
        /// Throws on every call, whatever the arguments, so no caller can store a password through
        /// this store.
        /// </summary>
        internal static void Save(int accountIndex, string identifier, string password)
        {
            throw new NotSupportedException("알림 프로그램은 아이템매니아 비밀번호를 PC에 저장하지 않습니다.");
        }

        /// <summary>
        /// Returns an empty string, never null, for any index or ID.
        /// </summary>
        internal static string Load(int accountIndex, string identifier) { return ""; }

        /// <summary>
        /// Both arguments are ignored: the call clears every account's leftover file, not just this
        /// account's.
        /// </summary>
        internal static void Delete(int accountIndex, string identifier)
        {
            // 저장하지 않지만 예전 빌드가 남긴 비밀번호 파일은 제거합니다.
            DeleteAllLegacy();
        }

        /// <summary>
        /// Exposes the private path builder for self tests; it throws exactly as GetFilePath does
        /// for an invalid index or ID.
        /// </summary>
        internal static string GetFilePathForSelfTest(int accountIndex, string identifier)
        {
            return GetFilePath(accountIndex, identifier);
        }

        internal static bool VerifyForSelfTest()
        {
            // 위험한 폴더 삭제는 TorbeRioNotifier 소유의 전용 ItemManiaCredentials 폴더로만 제한합니다.
            string folder = GetCredentialFolderPath();
            // Passes only when the folder's last segment is ItemManiaCredentials and a sample path
            // lies inside it. Appending the separator keeps a sibling such as
            // ItemManiaCredentials2 from matching. Index 99 is used, so this throws if
            // NotifierAccountLimits.IsValid rejects 99.
            return Path.GetFileName(folder).Equals("ItemManiaCredentials", StringComparison.OrdinalIgnoreCase) &&
                   GetFilePath(99, "selftest-account").StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        internal static void DeleteAllLegacy()
        {
            string folder = GetCredentialFolderPath();
            lock (SyncRoot)
            {
                if (!Directory.Exists(folder)) return;
                // Only top-level files matching account-*.bin are removed; subfolders and other
                // files are left alone, and a failing File.Delete propagates out of the lock.
                foreach (string file in Directory.GetFiles(folder, "account-*.bin", SearchOption.TopDirectoryOnly))
                {
                    File.Delete(file);
                }
                // The folder is removed non-recursively and only once it is empty, so any file it
                // still holds keeps it in place.
                if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false);
            }
        }

        /// <summary>
        /// Validates the index, lowercases the trimmed ID, and hashes it, so "Abc" and "abc" map to
        /// the same file. Builds account-NN-hash.bin, where NN is the one-based account number and
        /// hash is the first 16 hex digits of the SHA-256.
        /// </summary>
        private static string GetFilePath(int accountIndex, string identifier)
        {
            if (!NotifierAccountLimits.IsValid(accountIndex)) throw new ArgumentOutOfRangeException("accountIndex");
            string normalized = (identifier ?? "").Trim().ToLowerInvariant();
            if (normalized.Length == 0 || normalized.Length > 32) throw new ArgumentException("매니아 ID가 올바르지 않습니다.", "identifier");

            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter.ToString gives uppercase pairs joined by dashes. Removing them
                // leaves 64 hex digits; taking 16 keeps the first 8 hash bytes, then the result is
                // lowercased.
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
            }
            // The "00" format sets a minimum of two digits: index 0 gives "01", index 9 gives
            // "10", index 99 gives "100".
            return Path.Combine(GetCredentialFolderPath(), "account-" + (accountIndex + 1).ToString("00", CultureInfo.InvariantCulture) + "-" + hash + ".bin");
        }

        private static string GetCredentialFolderPath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "GalbeRa", "ItemManiaCredentials");
        }

        private static byte[] GetEntropy(int accountIndex, string identifier)
        {
            // Uses the zero-based index, unlike the one-based number in the file name, plus the
            // same trimmed, lowercased ID.
            return Encoding.UTF8.GetBytes("TorbeRioNotifier.ItemManiaCredential.v1|" + accountIndex.ToString(CultureInfo.InvariantCulture) + "|" + (identifier ?? "").Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Zeroes the array in place; a null array is ignored.
        /// </summary>
        private static void Clear(byte[] bytes) { if (bytes != null) Array.Clear(bytes, 0, bytes.Length); }
    }

    /// <summary>구버전 호환용으로 남겨 두는 예전 매핑 창입니다.</summary>
    internal sealed class LegacyItemManiaAccountConnectionDialog : Form
    {
        /// <summary>
        /// Holds the caller's dictionary itself, so saves made here are visible to the caller; a
        /// null argument gets a private empty dictionary instead.
        /// </summary>
        private readonly Dictionary<int, string> _mappings;
        private readonly ComboBox _accountBox = new ComboBox();
        private readonly TextBox _identifierBox = new TextBox();
        private readonly Label _profileStatus = new Label();

        internal LegacyItemManiaAccountConnectionDialog(Dictionary<int, string> mappings)
        {
            _mappings = mappings ?? new Dictionary<int, string>();
            Text = "아이템매니아 로그인 설정";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(560, 350);
            BackColor = Color.FromArgb(10, 17, 28); ForeColor = Color.FromArgb(238, 244, 255); Font = new Font("Malgun Gothic", 9F);

            Label title = MakeLabel("계정별 아이템매니아 로그인", 24, 22, 15, true, ForeColor);
            Label help = MakeLabel("계정 번호와 아이템매니아 아이디를 매칭한 뒤 전용 로그인 창을 엽니다.\r\n비밀번호와 로그인 쿠키는 서버가 아닌 이 PC의 계정별 브라우저 프로필에만 저장됩니다.", 24, 58, 9, false, Color.FromArgb(145, 161, 185));
            Controls.Add(title); Controls.Add(help);
            Controls.Add(MakeLabel("계정 번호", 24, 118, 9, true, ForeColor));
            _accountBox.SetBounds(24, 143, 150, 34); _accountBox.DropDownStyle = ComboBoxStyle.DropDownList; _accountBox.BackColor = Color.FromArgb(17,27,43); _accountBox.ForeColor = ForeColor;
            // Item position equals the account index, so SelectedIndex is used directly as the
            // mapping key.
            for (int index = 0; index < NotifierAccountLimits.MaximumAccountCount; index++) _accountBox.Items.Add("계정 " + (index + 1).ToString());
            _accountBox.SelectedIndexChanged += delegate { LoadSelectedAccount(); };
            Controls.Add(_accountBox);

            Controls.Add(MakeLabel("아이템매니아 아이디", 194, 118, 9, true, ForeColor));
            _identifierBox.SetBounds(194, 143, 342, 34); _identifierBox.BackColor = Color.FromArgb(17,27,43); _identifierBox.ForeColor = ForeColor; _identifierBox.BorderStyle = BorderStyle.FixedSingle; _identifierBox.Font = new Font("Malgun Gothic", 11F); _identifierBox.MaxLength = 32;
            Controls.Add(_identifierBox);

            _profileStatus.SetBounds(24, 194, 512, 44); _profileStatus.ForeColor = Color.FromArgb(145, 161, 185);
            Controls.Add(_profileStatus);

            Button login = MakeButton("매칭 저장 후 전용 로그인 창 열기", new Rectangle(24, 248, 350, 44), Color.FromArgb(55,111,255));
            // ConfigureAwait(true) resumes on the UI thread, which RefreshProfileStatus needs
            // because it updates controls.
            login.Click += async delegate { await SaveAndOpenAsync().ConfigureAwait(true); };
            Controls.Add(login);
            Button close = MakeButton("닫기", new Rectangle(386, 248, 150, 44), Color.FromArgb(61,45,54)); close.Click += delegate { Close(); };
            Controls.Add(close);
            // Applied on Shown, once the window handle exists.
            Shown += delegate { NotifierWindowChrome.ApplyDark(Handle); };
            // Set last, after the handler is attached, so SelectedIndexChanged fills the ID box
            // for account 0 when the dialog opens.
            _accountBox.SelectedIndex = 0;
        }

        private void LoadSelectedAccount()
        {
            int index = _accountBox.SelectedIndex;
            string identifier;
            // An index with no mapping shows an empty ID box.
            _identifierBox.Text = index >= 0 && _mappings.TryGetValue(index, out identifier) ? identifier : "";
            RefreshProfileStatus();
        }

        private void RefreshProfileStatus()
        {
            int index = _accountBox.SelectedIndex;
            string identifier = (_identifierBox.Text ?? "").Trim();
            // HasProfile is asked even when the ID is empty; the message depends only on its
            // answer.
            _profileStatus.Text = ItemManiaChatLauncher.HasProfile(index, identifier) ? "전용 로그인 프로필이 준비되어 있습니다. 로그인 창을 열어 계정 상태를 확인할 수 있습니다." : "아직 전용 로그인 프로필이 없습니다. 아래 버튼을 누른 뒤 아이템매니아에서 한 번 로그인해 주세요.";
        }

        /// <summary>
        /// Rejects an ID containing any whitespace, which is stricter than the store's
        /// normalization. Then it updates the dictionary, the file and the launcher in that order.
        /// If Save throws, the login window is not opened.
        /// </summary>
        private async Task SaveAndOpenAsync()
        {
            int index = _accountBox.SelectedIndex;
            string identifier = (_identifierBox.Text ?? "").Replace("\r", "").Replace("\n", "").Trim();
            if (index < 0 || identifier.Length == 0 || identifier.Any(char.IsWhiteSpace))
            {
                MessageBox.Show(this, "계정 번호를 선택하고 공백 없이 아이템매니아 아이디를 입력해 주세요.", "아이디 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _mappings[index] = identifier;
            ItemManiaAccountMappingStore.Save(index, identifier);
            await ItemManiaChatLauncher.OpenLoginAsync(this, index, identifier).ConfigureAwait(true);
            RefreshProfileStatus();
        }

        /// <summary>
        /// AutoSize lets each label fit its text, so only the position is fixed.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, float size, bool bold, Color color) { return new Label { Text = text, Location = new Point(x,y), AutoSize = true, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Malgun Gothic", size, bold ? FontStyle.Bold : FontStyle.Regular) }; }
        /// <summary>
        /// The flat border uses the fill color, so the button shows no contrasting outline.
        /// </summary>
        private static Button MakeButton(string text, Rectangle bounds, Color color) { Button button = new Button { Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font("Malgun Gothic", 9F, FontStyle.Bold), Cursor = Cursors.Hand }; button.FlatAppearance.BorderColor = color; return button; }
    }

    /// <summary>서버 로그인 + 비밀번호 저장창 없이 계정별 격리 프로필로 채팅을 여는 현재 다이얼로그입니다.</summary>
    internal sealed class ItemManiaAccountConnectionDialog : Form
    {
        private readonly Dictionary<int, string> _mappings;
        private readonly Button _saveAndLoginButton;
        private readonly Button _deletePasswordButton;
        private readonly NotificationAuthSession _session;
        /// <summary>
        /// Passed unchanged to OpenLoginFromServerAsync so the caller can cancel the server login.
        /// </summary>
        private readonly System.Threading.CancellationToken _token;
        /// <summary>
        /// Text put in the password box to stand for a stored password; the flag below tells it
        /// apart from typed input.
        /// </summary>
        private const string SavedPasswordPlaceholder = "saved-password";
        private bool _showingSavedPasswordPlaceholder;
        private readonly ComboBox _accountBox = new ComboBox();
        private readonly TextBox _identifierBox = new TextBox();
        private readonly TextBox _passwordBox = new TextBox();
        private readonly Label _credentialStatus = new Label();
        private readonly Label _profileStatus = new Label();

        internal ItemManiaAccountConnectionDialog(Dictionary<int, string> mappings, NotificationAuthSession session, System.Threading.CancellationToken token)
        {
            _mappings = mappings ?? new Dictionary<int, string>();
            _session = session; _token = token;
            Text = "아이템매니아 로그인 설정";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(580, 440);
            BackColor = Color.FromArgb(10, 17, 28); ForeColor = Color.FromArgb(238, 244, 255); Font = new Font("Malgun Gothic", 9F);

            Controls.Add(MakeLabel("계정별 아이템매니아 자동 로그인", 24, 20, 15, true, ForeColor));
            Label help = MakeLabel("알림 계정과 매니아 ID를 연결합니다. 구매신청 로그의 채팅 버튼을 누르면\r\n저장된 로그인 정보로 인증한 뒤 해당 거래번호의 채팅창을 바로 엽니다.", 24, 56, 9, false, Color.FromArgb(145, 161, 185));
            Controls.Add(help);
            Controls.Add(MakeLabel("계정 번호", 24, 112, 9, true, ForeColor));
            _accountBox.SetBounds(24, 136, 150, 34); _accountBox.DropDownStyle = ComboBoxStyle.DropDownList; _accountBox.BackColor = Color.FromArgb(17,27,43); _accountBox.ForeColor = ForeColor;
            for (int index = 0; index < NotifierAccountLimits.MaximumAccountCount; index++) _accountBox.Items.Add("계정 " + (index + 1).ToString());
            _accountBox.SelectedIndexChanged += delegate { LoadSelectedAccount(); };
            Controls.Add(_accountBox);

            Controls.Add(MakeLabel("아이템매니아 ID", 194, 112, 9, true, ForeColor));
            _identifierBox.SetBounds(194, 136, 362, 34); _identifierBox.BackColor = Color.FromArgb(17,27,43); _identifierBox.ForeColor = ForeColor; _identifierBox.BorderStyle = BorderStyle.FixedSingle; _identifierBox.Font = new Font("Malgun Gothic", 11F); _identifierBox.MaxLength = 32;
            // Refreshes on every keystroke and also when LoadSelectedAccount sets the text
            // programmatically.
            _identifierBox.TextChanged += delegate { RefreshProfileStatus(); };
            Controls.Add(_identifierBox);

            Controls.Add(MakeLabel("서버 로그인 정보", 24, 188, 9, true, ForeColor));
            _passwordBox.SetBounds(24, 212, 360, 34); _passwordBox.BackColor = Color.FromArgb(17,27,43); _passwordBox.ForeColor = ForeColor; _passwordBox.BorderStyle = BorderStyle.FixedSingle; _passwordBox.Font = new Font("Malgun Gothic", 11F); _passwordBox.MaxLength = 128; _passwordBox.UseSystemPasswordChar = true;
            _passwordBox.Enter += delegate { BeginPasswordEdit(); };
            _passwordBox.Leave += delegate { RestoreSavedPasswordPlaceholder(); };
            // With the box hidden, the server-login status label and message below take its place
            // on screen.
            _passwordBox.Visible = false; // 저장창 없이 서버 로그인 상태를 표시합니다.
            Controls.Add(_passwordBox);
            _credentialStatus.SetBounds(95, 187, 285, 20); _credentialStatus.BackColor = Color.Transparent; _credentialStatus.Font = new Font("Malgun Gothic", 9F, FontStyle.Bold);
            Controls.Add(_credentialStatus);
            _deletePasswordButton = MakeButton("메인 프로그램에서 관리", new Rectangle(396, 212, 160, 34), Color.FromArgb(61,45,54));
            // Disabled and given no Click handler, so this button only displays its label.
            _deletePasswordButton.Enabled = false;
            Controls.Add(_deletePasswordButton);

            _profileStatus.SetBounds(24, 263, 532, 56);
            _profileStatus.ForeColor = Color.FromArgb(145, 161, 185);
            Controls.Add(_profileStatus);

            _saveAndLoginButton = MakeButton("서버 정보로 자동 로그인 확인", new Rectangle(24, 334, 360, 46), Color.FromArgb(55,111,255));
            _saveAndLoginButton.Click += async delegate
            {
                await SaveAndOpenAsync().ConfigureAwait(true);
            };
            Controls.Add(_saveAndLoginButton);
            Button close = MakeButton("닫기", new Rectangle(396, 334, 160, 46), Color.FromArgb(61,45,54)); close.Click += delegate { Close(); };
            Controls.Add(close);
            Controls.Add(MakeLabel("비밀번호는 이 알림 PC에 저장하지 않고 서버에서 로그인할 때만 받아 사용합니다.", 24, 397, 8, false, Color.FromArgb(115,132,158)));
            Shown += delegate { NotifierWindowChrome.ApplyDark(Handle); };
            // Setting this after the handler is attached loads account 0's ID and status when the
            // dialog opens.
            _accountBox.SelectedIndex = 0;
        }

        private void LoadSelectedAccount()
        {
            int index = _accountBox.SelectedIndex;
            string identifier;
            _identifierBox.Text = index >= 0 && _mappings.TryGetValue(index, out identifier) ? identifier : "";
            // Switching accounts drops the placeholder flag and any typed text, so nothing carries
            // over to the next account.
            _showingSavedPasswordPlaceholder = false;
            _passwordBox.Clear();
            RefreshProfileStatus();
        }

        private void RefreshProfileStatus()
        {
            int index = _accountBox.SelectedIndex;
            string identifier = (_identifierBox.Text ?? "").Trim();
            bool hasProfile = ItemManiaChatLauncher.HasProfile(index, identifier);
            // The status reflects only whether an ID is entered, not whether any credential
            // exists.
            _credentialStatus.Text = identifier.Length > 0 ? "● 서버 로그인 정보 사용" : "○ 연결할 계정 정보 없음";
            _credentialStatus.ForeColor = identifier.Length > 0 ? Color.FromArgb(45,204,139) : Color.FromArgb(242,173,74);
            _saveAndLoginButton.Text = "서버 정보로 자동 로그인 확인";
            // Both branches end with the same profile line; only the first line depends on whether
            // an ID is entered.
            _profileStatus.Text = identifier.Length > 0 ? "메인 프로그램에서 저장한 서버 로그인 정보를 사용합니다." + System.Environment.NewLine + (hasProfile ? "계정 전용 브라우저 프로필이 준비되어 있습니다." : "첫 실행 시 계정 전용 브라우저 프로필을 만듭니다.") : "구매신청 알림을 먼저 받아 계정 ID를 연결해 주세요." + System.Environment.NewLine + (hasProfile ? "계정 전용 브라우저 프로필이 준비되어 있습니다." : "첫 실행 시 계정 전용 브라우저 프로필을 만듭니다.");
        }

        /// <summary>
        /// On focus, a shown placeholder is cleared so the user starts typing into an empty box;
        /// typed text is left as is.
        /// </summary>
        private void BeginPasswordEdit()
        {
            if (!_showingSavedPasswordPlaceholder) return;
            _showingSavedPasswordPlaceholder = false;
            _passwordBox.Clear();
        }

        private void RestoreSavedPasswordPlaceholder()
        {
            // Runs only when the box is empty and no placeholder is showing, so typed input is
            // never replaced.
            if (_passwordBox.TextLength > 0 || _showingSavedPasswordPlaceholder) return;
            int index = _accountBox.SelectedIndex;
            string identifier = (_identifierBox.Text ?? "").Trim();
            if (!ItemManiaLocalCredentialStore.Exists(index, identifier)) return;
            _showingSavedPasswordPlaceholder = true;
            _passwordBox.Text = SavedPasswordPlaceholder;
        }

        /// <summary>
        /// Validates as the legacy dialog does, saves the mapping, then runs the server login with
        /// the button disabled so a second click cannot start another attempt.
        /// </summary>
        private async Task SaveAndOpenAsync()
        {
            int index = _accountBox.SelectedIndex;
            string identifier = (_identifierBox.Text ?? "").Replace("\r", "").Replace("\n", "").Trim();
            if (index < 0 || identifier.Length == 0 || identifier.Any(char.IsWhiteSpace))
            {
                MessageBox.Show(this, "계정 번호를 선택하고 공백 없이 아이템매니아 ID를 입력해 주세요.", "아이디 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _mappings[index] = identifier;
            ItemManiaAccountMappingStore.Save(index, identifier);
            _saveAndLoginButton.Enabled = false;
            _saveAndLoginButton.Text = "서버 정보 확인 및 로그인 중...";
            try
            {
                await ItemManiaChatLauncher.OpenLoginFromServerAsync(this, index, identifier, _session, _token).ConfigureAwait(true);
            }
            finally
            {
                _saveAndLoginButton.Enabled = true;
                RefreshProfileStatus();
            }
        }

        private void DeleteSavedPassword()
        {
            int index = _accountBox.SelectedIndex;
            string identifier = (_identifierBox.Text ?? "").Trim();
            if (!ItemManiaLocalCredentialStore.Exists(index, identifier)) return;
            // MessageBoxDefaultButton.Button2 makes "No" the default answer, so pressing Enter
            // does not delete.
            if (MessageBox.Show(this, "이 계정에 로컬 저장된 비밀번호를 삭제할까요?", "비밀번호 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            ItemManiaLocalCredentialStore.Delete(index, identifier);
            _showingSavedPasswordPlaceholder = false;
            _passwordBox.Clear();
            RefreshProfileStatus();
        }

        /// <summary>
        /// Same label factory as the legacy dialog: position fixed, size fitted to the text.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, float size, bool bold, Color color) { return new Label { Text = text, Location = new Point(x,y), AutoSize = true, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Malgun Gothic", size, bold ? FontStyle.Bold : FontStyle.Regular) }; }
        /// <summary>
        /// Same button factory as the legacy dialog, with the border matching the fill color.
        /// </summary>
        private static Button MakeButton(string text, Rectangle bounds, Color color) { Button button = new Button { Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font("Malgun Gothic", 9F, FontStyle.Bold), Cursor = Cursors.Hand }; button.FlatAppearance.BorderColor = color; return button; }
    }
}

/*
 * Holds the notifier's popup window and its sign-in stack. NotifierAlertForm is a borderless,
 * topmost popup that never takes focus, placed in a grid inside the owner window.
 * FirebaseNotificationAuthClient signs in with a password or a refresh token through
 * NotificationHttpClient, which returns error statuses as data instead of throwing. The client
 * then loads the account's Firestore license document and rejects inactive,
 * password-change-pending or expired licenses with NotificationAuthException, whose
 * ClearStoredSession flag tells callers to drop the remembered session. NotificationSessionStore
 * keeps only the email and refresh token on disk, encrypted with DPAPI for the current Windows
 * user.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GalbeRa
{
    // Notifications must not take keyboard focus away from the active window.
    internal sealed class NotifierAlertForm : Form
    {
        /// <summary>
        /// Win32 values used below. The tool-window style keeps the popup out of the taskbar and
        /// Alt+Tab, and the no-activate style together with the MA_NOACTIVATE reply keeps the popup
        /// from gaining focus, whether it is shown or clicked.
        /// </summary>
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;

        /// <summary>
        /// Position of this popup in the stacking grid used by CalculateOwnerLocation; the
        /// constructor clamps negative values to 0.
        /// </summary>
        internal int SlotIndex { get; }

        internal NotifierAlertForm(
            ProductNotificationEvent notification,
            Rectangle ownerBounds,
            Rectangle workingArea,
            int slotIndex)
        {
            SlotIndex = Math.Max(0, slotIndex);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // With no border, Size equals this client size, and CalculateOwnerLocation relies on
            // it. Every child control below is laid out in fixed pixel coordinates inside this
            // 390x158 area.
            ClientSize = new Size(390, 158);
            BackColor = Color.FromArgb(17, 27, 43);
            Padding = new Padding(1);

            // A blank title falls back to a fixed default. Only Kind "warning" gets the orange
            // title colour; every other kind, including unknown ones, gets blue.
            var titleLabel = new Label
            {
                Text = string.IsNullOrWhiteSpace(notification.Title)
                    ? "obrimex 실시간 알림" : notification.Title,
                ForeColor = notification.Kind == "warning"
                    ? Color.FromArgb(255, 185, 92)
                    : Color.FromArgb(122, 164, 255),
                Font = new Font("Malgun Gothic", 10F, FontStyle.Bold),
                AutoEllipsis = true
            };
            titleLabel.SetBounds(18, 14, 350, 24);

            // AutoEllipsis cuts off any text that does not fit the 350x52 box, so long messages
            // are shown truncated, not wrapped beyond it.
            var messageLabel = new Label
            {
                Text = NotifierMainForm.BuildDisplayMessage(notification),
                ForeColor = Color.FromArgb(238, 244, 255),
                Font = new Font("Malgun Gothic", 9F),
                AutoEllipsis = true
            };
            messageLabel.SetBounds(18, 44, 350, 52);

            var timeLabel = new Label
            {
                Text = notification.CreatedAtUtc.ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss"),
                ForeColor = Color.FromArgb(136, 153, 178),
                Font = new Font("Malgun Gothic", 8F),
                AutoSize = true,
                Location = new Point(18, 119)
            };

            // TabStop is off so the button cannot take keyboard focus. Closing the popup is its
            // only action.
            var checkButton = new Button
            {
                Text = "확인",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(55, 111, 255),
                ForeColor = Color.White,
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            checkButton.FlatAppearance.BorderColor = Color.FromArgb(55, 111, 255);
            checkButton.SetBounds(292, 112, 78, 32);
            checkButton.Click += delegate { Close(); };

            Controls.Add(titleLabel);
            Controls.Add(messageLabel);
            Controls.Add(timeLabel);
            Controls.Add(checkButton);
            // Placement runs last because it reads Size, which is final only after ClientSize is
            // set.
            PositionOverOwner(ownerBounds, workingArea);
        }

        /// <summary>
        /// Can be called again with new bounds, for example after the owner moves; the popup keeps
        /// its SlotIndex and so keeps its place in the grid.
        /// </summary>
        internal void PositionOverOwner(Rectangle ownerBounds, Rectangle workingArea)
        {
            Location = CalculateOwnerLocation(
                ownerBounds,
                workingArea,
                Size,
                SlotIndex);
        }

        /// <summary>
        /// Stacks popups upward from the owner's bottom-right corner and starts a new column to the
        /// left when a column is full. With the self-test values (owner 100,100,780x650 and popup
        /// 390x158), spacing is 168 and rows is (650-36)/168 = 3. Slot 0 lands at (472, 574). Slot
        /// 4 is row 1, column 1, so it lands at (72, 406). The result is then clamped to stay 18 px
        /// inside the working area.
        /// </summary>
        internal static Point CalculateOwnerLocation(
            Rectangle ownerBounds,
            Rectangle workingArea,
            Size popupSize,
            int slotIndex)
        {
            int spacing = popupSize.Height + 10;
            // Taking the larger of the two heights and applying the outer Max ensures at least one
            // row even when the owner is shorter than the popup.
            int rows = Math.Max(1, (Math.Max(popupSize.Height, ownerBounds.Height) - 36) / spacing);
            int index = Math.Max(0, slotIndex);
            int row = index % rows;
            int column = index / rows;
            int left = ownerBounds.Right - popupSize.Width - 18
                - column * (popupSize.Width + 10);
            int top = ownerBounds.Bottom - popupSize.Height - 18
                - row * spacing;
            // Max is applied last, so when the working area is narrower or shorter than the popup
            // plus 36 px, the left or top margin wins over the right or bottom one.
            left = Math.Max(workingArea.Left + 18,
                Math.Min(left, workingArea.Right - popupSize.Width - 18));
            top = Math.Max(workingArea.Top + 18,
                Math.Min(top, workingArea.Bottom - popupSize.Height - 18));
            return new Point(left, top);
        }

        /// <summary>
        /// Builds the popup without showing it and checks all three no-activation signals. Reading
        /// CreateParams runs the override below, so this also checks that both extended styles are
        /// added.
        /// </summary>
        internal static bool VerifyNoActivationForSelfTest()
        {
            var details = new ProductNotificationEvent
            {
                Title = "테스트", Message = "포커스 보호 테스트",
                CreatedAtUtc = DateTime.UtcNow
            };
            using (var form = new NotifierAlertForm(
                details,
                new Rectangle(100, 100, 780, 650),
                new Rectangle(0, 0, 1920, 1080),
                0))
            {
                return form.ShowWithoutActivation
                    && (form.CreateParams.ExStyle & WsExNoActivate) != 0
                    && (form.CreateParams.ExStyle & WsExToolWindow) != 0;
            }
        }

        /// <summary>
        /// Runs whenever the window handle is created, so both styles are in place before the
        /// window first appears.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExNoActivate | WsExToolWindow;
                return parameters;
            }
        }

        /// <summary>
        /// WM_MOUSEACTIVATE is answered without calling base, so clicking anywhere on the popup,
        /// including the button, does not activate it. The click itself is still delivered, so the
        /// button still closes the form.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmMouseActivate)
                message.Result = (IntPtr)MaNoActivate;
            else base.WndProc(ref message);
        }

        /// <summary>
        /// Makes Show() display the popup without taking focus from the window the user is working
        /// in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }
    }

    /// <summary>
    /// License data read from Firestore. The loader trims and lower-cases Status and Role before
    /// storing them.
    /// </summary>
    internal sealed class NotificationLicenseInfo
    {
        internal string Status = "";
        internal string Role = "buyer";
        /// <summary>
        /// Holds DateTime.MinValue when the timestamp is missing or cannot be parsed; the loader
        /// treats that as expired for non-administrators.
        /// </summary>
        internal DateTime ExpiresAtUtc;
        internal bool PasswordChangeRequired;

        /// <summary>
        /// Administrators skip the expiry check in LoadAndValidateLicenseAsync, but not the status
        /// or password-change checks.
        /// </summary>
        internal bool IsAdministrator
        {
            get { return string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase); }
        }
    }

    internal sealed class NotificationAuthSession
    {
        internal string UserId = "";
        internal string Email = "";
        internal string IdToken = "";
        internal string RefreshToken = "";
        /// <summary>
        /// Computed from the server's Date header plus the token lifetime, minus 60 seconds of
        /// margin.
        /// </summary>
        internal DateTime TokenExpiresUtc;
        /// <summary>
        /// Filled in by LoadAndValidateLicenseAsync before it returns the session, so every session
        /// returned by sign-in or refresh carries a license.
        /// </summary>
        internal NotificationLicenseInfo License;
    }

    /// <summary>
    /// The only data written to disk. It uses public settable properties and a parameterless
    /// constructor so that JavaScriptSerializer can write it and read it back.
    /// </summary>
    internal sealed class NotificationRememberedSession
    {
        public string Email { get; set; }
        public string RefreshToken { get; set; }

        public NotificationRememberedSession()
        {
            Email = "";
            RefreshToken = "";
        }
    }

    internal sealed class NotificationAuthException : Exception
    {
        /// <summary>
        /// When true, the stored session cannot be used again and should be deleted. A wrong
        /// password, too many attempts, an empty login form and unexpected license HTTP errors
        /// leave it false.
        /// </summary>
        internal bool ClearStoredSession { get; }

        internal NotificationAuthException(string message,
            bool clearStoredSession = false) : base(message)
        {
            ClearStoredSession = clearStoredSession;
        }
    }

    internal sealed class NotificationHttpResponse
    {
        internal int StatusCode;
        internal string Body = "";
        /// <summary>
        /// Defaults to the local clock and is replaced by the response's Date header when that
        /// header parses.
        /// </summary>
        internal DateTime ServerDateUtc = DateTime.UtcNow;
    }

    internal static class NotificationHttpClient
    {
        /// <summary>
        /// Non-2xx responses do not throw. A WebException that carries a response is read the same
        /// way as a success, so callers must check StatusCode themselves. Failures with no response
        /// at all, such as connection errors or an aborted request, still propagate as exceptions.
        /// </summary>
        internal static async Task<NotificationHttpResponse> SendAsync(
            string url, string method, string contentType, string body,
            Dictionary<string, string> headers,
            CancellationToken token)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.UserAgent = "TorbeRio-AR-Notifier/1.22";
            request.AllowWriteStreamBuffering = true;
            request.MaximumAutomaticRedirections = 5;

            if (!string.IsNullOrEmpty(contentType))
                request.ContentType = contentType;
            // Headers are set through the indexer, so a repeated key replaces the earlier value.
            if (headers != null)
            {
                foreach (var header in headers)
                    request.Headers[header.Key] = header.Value;
            }

            // The request body is written only when it is non-empty; GET calls pass null and send
            // no body.
            if (!string.IsNullOrEmpty(body))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
                }
            }

            // During the response phase, cancellation aborts the request instead of being checked
            // cooperatively. Disposing the registration after reading ensures a later cancel
            // cannot abort anything.
            using (token.Register(() => request.Abort()))
            {
                try
                {
                    using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                        return await ReadResponseAsync(response).ConfigureAwait(false);
                }
                catch (WebException exception) when (exception.Response != null)
                {
                    using (var response = (HttpWebResponse)exception.Response)
                        return await ReadResponseAsync(response).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Reads the body as UTF-8, with BOM detection, and takes the server's clock from the Date
        /// header. This makes token and license expiry checks independent of the local clock.
        /// </summary>
        private static async Task<NotificationHttpResponse> ReadResponseAsync(HttpWebResponse response)
        {
            string responseBody = "";
            Stream stream = response.GetResponseStream();
            if (stream != null)
            {
                using (stream)
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    responseBody = await reader.ReadToEndAsync().ConfigureAwait(false);
            }
            DateTime serverDateUtc = DateTime.UtcNow;
            DateTimeOffset serverDate;
            if (DateTimeOffset.TryParse(response.Headers[HttpResponseHeader.Date],
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                        | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out serverDate))
            {
                serverDateUtc = serverDate.UtcDateTime;
            }

            return new NotificationHttpResponse
            {
                StatusCode = (int)response.StatusCode,
                Body = responseBody,
                ServerDateUtc = serverDateUtc
            };
        }
    }

    /// <summary>
    /// Signs in against the Firebase Auth REST endpoints and validates the account's license. Every
    /// public path ends in LoadAndValidateLicenseAsync, so a session is returned only if its
    /// license passes.
    /// </summary>
    internal sealed class FirebaseNotificationAuthClient
    {
        private const string FirebaseApiKey = "YOUR_FIREBASE_API_KEY";
        private const string FirestoreProjectId = "your-firebase-project-id";

        /// <summary>
        /// Responses larger than 1 MiB make deserialization throw.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer =
            new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// Posts the credentials and maps error bodies through EnsureIdentitySuccess. It then
        /// builds the session from the camelCase response fields. For example, expiresIn 3600 gives
        /// an expiry of server time + 3540 s.
        /// </summary>
        internal async Task<NotificationAuthSession> SignInAsync(
            string email, string password, CancellationToken token)
        {
            string normalizedEmail = (email ?? "").Trim();
            if (normalizedEmail.Length == 0 || string.IsNullOrEmpty(password))
                throw new NotificationAuthException("이메일과 비밀번호를 모두 입력해 주세요.");

            // returnSecureToken asks the endpoint to include the ID token and refresh token, which
            // EnsureSessionFields requires.
            var payload = new Dictionary<string, object>
            {
                { "email", normalizedEmail },
                { "password", password },
                { "returnSecureToken", true }
            };
            var response = await NotificationHttpClient.SendAsync(
                "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key="
                    + Uri.EscapeDataString(FirebaseApiKey),
                "POST", "application/json; charset=utf-8",
                Serializer.Serialize(payload), null, token).ConfigureAwait(false);
            EnsureIdentitySuccess(response);

            var result = DeserializeObject(response.Body);
            var session = new NotificationAuthSession
            {
                UserId = GetString(result, "localId"),
                Email = GetString(result, "email"),
                IdToken = GetString(result, "idToken"),
                RefreshToken = GetString(result, "refreshToken"),
                TokenExpiresUtc = response.ServerDateUtc.AddSeconds(
                    ReadInteger(result, "expiresIn", 3600) - 60)
            };
            EnsureSessionFields(session);
            return await LoadAndValidateLicenseAsync(session, token).ConfigureAwait(false);
        }

        /// <summary>
        /// With no saved refresh token, it throws with the clear flag set so the caller discards
        /// the stored data.
        /// </summary>
        internal async Task<NotificationAuthSession> RestoreAsync(
            NotificationRememberedSession remembered, CancellationToken token)
        {
            if (remembered == null || string.IsNullOrWhiteSpace(remembered.RefreshToken))
            {
                throw new NotificationAuthException(
                    "저장된 알림 프로그램 로그인 정보가 없습니다.", true);
            }
            return await RefreshAsync(remembered.Email,
                remembered.RefreshToken, token).ConfigureAwait(false);
        }

        internal async Task<NotificationAuthSession> RefreshAsync(
            NotificationAuthSession session, CancellationToken token)
        {
            if (session == null)
            {
                throw new NotificationAuthException(
                    "알림 프로그램 로그인 세션이 없습니다.", true);
            }
            return await RefreshAsync(session.Email,
                session.RefreshToken, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the form-encoded token endpoint, whose response fields are snake_case. That
        /// response carries no email, so the caller's email is trimmed and reused. Any non-2xx
        /// status is reported as an expired login and clears the stored session.
        /// </summary>
        private async Task<NotificationAuthSession> RefreshAsync(
            string email, string refreshToken, CancellationToken token)
        {
            string body = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(
                refreshToken ?? "");
            var response = await NotificationHttpClient.SendAsync(
                "https://securetoken.googleapis.com/v1/token?key="
                    + Uri.EscapeDataString(FirebaseApiKey),
                "POST", "application/x-www-form-urlencoded; charset=utf-8",
                body, null, token).ConfigureAwait(false);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new NotificationAuthException(
                    "저장된 로그인이 만료되었습니다. 다시 로그인해 주세요.", true);
            }

            var result = DeserializeObject(response.Body);
            var session = new NotificationAuthSession
            {
                UserId = GetString(result, "user_id"),
                Email = (email ?? "").Trim(),
                IdToken = GetString(result, "id_token"),
                RefreshToken = GetString(result, "refresh_token"),
                TokenExpiresUtc = response.ServerDateUtc.AddSeconds(
                    ReadInteger(result, "expires_in", 3600) - 60)
            };
            EnsureSessionFields(session);
            return await LoadAndValidateLicenseAsync(session, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches app_licenses/{userId} with the ID token as a bearer token and reads the
        /// Firestore REST typed-value fields. Checks run in this order: status must be "active", no
        /// pending password change, then expiry for non-administrators. Expiry is compared against
        /// server time with one minute of grace. For example, with expiresAt 12:00:00Z, a server
        /// time of 12:00:30 passes, but 12:01:00 fails because 12:00:00 &lt;= 12:00:00. On success
        /// it sets License on the session passed in and returns that same object.
        /// </summary>
        internal async Task<NotificationAuthSession> LoadAndValidateLicenseAsync(
            NotificationAuthSession session, CancellationToken token)
        {
            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + session.IdToken }
            };
            var response = await NotificationHttpClient.SendAsync(
                BuildLicenseUrl(session.UserId), "GET", null, null,
                headers, token).ConfigureAwait(false);
            // A 404 means there is no license document; 401 or 403 means the ID token was refused.
            // Both clear the stored session, while other error statuses do not.
            if (response.StatusCode == 404)
                throw new NotificationAuthException("이 계정에는 프로그램 이용권이 등록되어 있지 않습니다.", true);
            if (response.StatusCode == 401 || response.StatusCode == 403)
                throw new NotificationAuthException("알림 프로그램 로그인 세션이 만료되었습니다.", true);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
                throw new NotificationAuthException("이용권 정보를 확인하지 못했습니다. (HTTP "
                    + response.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");

            var document = DeserializeObject(response.Body);
            var fields = GetObject(document, "fields");
            var license = new NotificationLicenseInfo
            {
                Status = GetFirestoreString(fields, "status").Trim().ToLowerInvariant(),
                Role = GetFirestoreString(fields, "role").Trim().ToLowerInvariant(),
                ExpiresAtUtc = ParseTimestamp(GetFirestoreTimestamp(fields, "expiresAt")),
                PasswordChangeRequired = GetFirestoreBoolean(fields, "passwordChangeRequired")
            };
            if (license.Status != "active")
                throw new NotificationAuthException("현재 활성화된 이용권이 아닙니다.", true);
            if (license.PasswordChangeRequired)
                throw new NotificationAuthException("재등록 프로그램에서 최초 비밀번호 변경을 먼저 완료해 주세요.", true);
            if (!license.IsAdministrator
                && (license.ExpiresAtUtc == DateTime.MinValue
                    || license.ExpiresAtUtc <= response.ServerDateUtc.AddMinutes(-1)))
            {
                throw new NotificationAuthException("프로그램 이용권이 만료되었습니다.", true);
            }
            session.License = license;
            return session;
        }

        /// <summary>
        /// Email is not checked, because a refresh can legitimately carry an empty email from the
        /// caller.
        /// </summary>
        private static void EnsureSessionFields(NotificationAuthSession session)
        {
            if (session.UserId.Length == 0 || session.IdToken.Length == 0
                || session.RefreshToken.Length == 0)
            {
                throw new NotificationAuthException("로그인 서버가 올바른 세션 정보를 반환하지 않았습니다.", true);
            }
        }

        /// <summary>
        /// Matches Firebase error codes as case-insensitive substrings of the body. Only
        /// USER_DISABLED clears the stored session. Unrecognised errors report the HTTP status.
        /// </summary>
        private static void EnsureIdentitySuccess(NotificationHttpResponse response)
        {
            if (response.StatusCode >= 200 && response.StatusCode < 300) return;
            string body = (response.Body ?? "").ToUpperInvariant();
            if (body.Contains("INVALID_LOGIN_CREDENTIALS")
                || body.Contains("INVALID_PASSWORD") || body.Contains("EMAIL_NOT_FOUND"))
                throw new NotificationAuthException("이메일 또는 비밀번호가 올바르지 않습니다.");
            if (body.Contains("USER_DISABLED"))
                throw new NotificationAuthException("사용이 중지된 계정입니다.", true);
            if (body.Contains("TOO_MANY_ATTEMPTS"))
                throw new NotificationAuthException("로그인 시도가 너무 많습니다. 잠시 후 다시 시도해 주세요.");
            throw new NotificationAuthException("로그인 서버에 연결하지 못했습니다. (HTTP "
                + response.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
        }

        /// <summary>
        /// The user id is escaped so it stays one path segment; "user/test" becomes "user%2Ftest",
        /// as the self-test checks.
        /// </summary>
        private static string BuildLicenseUrl(string userId)
        {
            return "https://firestore.googleapis.com/v1/projects/"
                + FirestoreProjectId
                + "/databases/(default)/documents/app_licenses/"
                + Uri.EscapeDataString(userId ?? "");
        }

        /// <summary>
        /// Null input is treated as "{}", and a JSON null becomes an empty dictionary. Malformed
        /// JSON is not caught here, so it reaches the caller as an exception.
        /// </summary>
        internal static Dictionary<string, object> DeserializeObject(string json)
        {
            return Serializer.Deserialize<Dictionary<string, object>>(json ?? "{}")
                ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns an empty dictionary instead of null when the key is missing or is not an object,
        /// so chained Firestore lookups never need null checks.
        /// </summary>
        internal static Dictionary<string, object> GetObject(
            Dictionary<string, object> parent, string key)
        {
            object value;
            Dictionary<string, object> result;
            if (parent != null && parent.TryGetValue(key, out value)
                && (result = value as Dictionary<string, object>) != null)
            {
                return result;
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Converts any scalar using the invariant culture, so a JSON number and a numeric string
        /// both come back as text such as "3600". A missing key yields "".
        /// </summary>
        internal static string GetString(Dictionary<string, object> parent, string key)
        {
            object value;
            return parent != null && parent.TryGetValue(key, out value)
                ? Convert.ToString(value,
                    System.Globalization.CultureInfo.InvariantCulture) ?? ""
                : "";
        }

        internal static string GetFirestoreString(
            Dictionary<string, object> fields, string key)
        {
            return GetString(GetObject(fields, key), "stringValue");
        }

        internal static string GetFirestoreTimestamp(
            Dictionary<string, object> fields, string key)
        {
            return GetString(GetObject(fields, key), "timestampValue");
        }

        /// <summary>
        /// A missing field or a missing booleanValue counts as false, so a license with no
        /// passwordChangeRequired field passes that check.
        /// </summary>
        internal static bool GetFirestoreBoolean(
            Dictionary<string, object> fields, string key)
        {
            var value = GetObject(fields, key);
            object booleanValue;
            return value.TryGetValue("booleanValue", out booleanValue)
                && Convert.ToBoolean(booleanValue,
                    System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts the lifetime as a string or a number; a missing or unparseable value falls back
        /// to the given default.
        /// </summary>
        private static int ReadInteger(
            Dictionary<string, object> parent, string key, int fallback)
        {
            int value;
            return int.TryParse(GetString(parent, key),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value)
                ? value : fallback;
        }

        /// <summary>
        /// Parses the RFC 3339 Firestore timestamp as UTC and returns DateTime.MinValue on failure.
        /// </summary>
        private static DateTime ParseTimestamp(string value)
        {
            DateTimeOffset parsed;
            return DateTimeOffset.TryParse(value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out parsed) ? parsed.UtcDateTime : DateTime.MinValue;
        }

        /// <summary>
        /// Runs offline: it parses a fixed Firestore-shaped JSON and checks the field helpers, the
        /// admin role test and the escaping in the license URL.
        /// </summary>
        internal static bool VerifyForSelfTest()
        {
            var parsed = DeserializeObject("{\"fields\":{\"status\":{\"stringValue\":\"active\"},"
                + "\"passwordChangeRequired\":{\"booleanValue\":false}}}");
            var fields = GetObject(parsed, "fields");
            return GetFirestoreString(fields, "status") == "active"
                && !GetFirestoreBoolean(fields, "passwordChangeRequired")
                && new NotificationLicenseInfo { Status = "active", Role = "admin" }.IsAdministrator
                && BuildLicenseUrl("user/test").Contains("user%2Ftest");
        }
    }

    internal static class NotificationSessionStore
    {
        private static readonly JavaScriptSerializer Serializer =
            new JavaScriptSerializer();
        /// <summary>
        /// A SHA-256 digest of a fixed string, used as DPAPI entropy. Changing the string makes
        /// every existing session file unreadable.
        /// </summary>
        private static readonly byte[] Entropy = System.Security.Cryptography.SHA256.Create()
            .ComputeHash(Encoding.UTF8.GetBytes("TorbeRioNotifier.ProductAuth.Session.v1"));

        /// <summary>
        /// Only the email and refresh token are persisted. The ID token and license are fetched
        /// again on restore. CurrentUser scope means only the same Windows user can decrypt the
        /// file. Both buffers are zeroed in the finally block, even when the write fails.
        /// </summary>
        internal static void Save(NotificationAuthSession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                throw new InvalidOperationException("저장할 알림 프로그램 로그인 세션이 없습니다.");
            }

            var remembered = new NotificationRememberedSession
            {
                Email = (session.Email ?? "").Trim(),
                RefreshToken = session.RefreshToken
            };
            byte[] json = Encoding.UTF8.GetBytes(Serializer.Serialize(remembered));
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                json, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
                File.WriteAllBytes(GetPath(), protectedBytes);
            }
            finally
            {
                Array.Clear(json, 0, json.Length);
                Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
        }

        /// <summary>
        /// Returns null when no file exists. Decryption failures, such as a different user or a
        /// corrupted file, propagate to the caller, and decrypted content without a refresh token
        /// throws InvalidDataException.
        /// </summary>
        internal static NotificationRememberedSession Load()
        {
            if (!File.Exists(GetPath())) return null;
            byte[] protectedBytes = File.ReadAllBytes(GetPath());
            byte[] json = null;
            try
            {
                json = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedBytes, Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var remembered = Serializer.Deserialize<NotificationRememberedSession>(
                    Encoding.UTF8.GetString(json));
                if (remembered == null || string.IsNullOrWhiteSpace(remembered.RefreshToken))
                {
                    throw new InvalidDataException("저장된 알림 프로그램 로그인 정보가 올바르지 않습니다.");
                }
                return remembered;
            }
            finally
            {
                Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (json != null) Array.Clear(json, 0, json.Length);
            }
        }

        /// <summary>
        /// Checks only that the file exists, not that Load can decrypt or parse it.
        /// </summary>
        internal static bool Exists()
        {
            return File.Exists(GetPath());
        }

        /// <summary>
        /// Errors are swallowed, so a failed delete leaves the file in place without any report.
        /// </summary>
        internal static void Delete()
        {
            try { if (File.Exists(GetPath())) File.Delete(GetPath()); }
            catch { }
        }

        /// <summary>
        /// Checks only the shape of the path; nothing is read or written.
        /// </summary>
        internal static bool VerifyForSelfTest()
        {
            string path = GetPath();
            return path.Contains("GalbeRa")
                && path.EndsWith(Path.Combine("ProductAuth", "session.dat"),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// %LOCALAPPDATA%\GalbeRa\ProductAuth\session.dat. The self-test depends on this layout.
        /// </summary>
        private static string GetPath()
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "GalbeRa", "ProductAuth", "session.dat");
        }
    }
}

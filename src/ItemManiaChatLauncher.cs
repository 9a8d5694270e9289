/*
 * Opens an ItemMania page in a separate Chrome or Edge profile for each account and signs in
 * automatically through the Chrome DevTools Protocol. OpenAsync and the OpenLogin methods get an
 * id and password. OpenProfileAsync prepares the profile folder and its preferences, starts the
 * browser with a loopback debugging port, polls /json/list for the page target and passes its
 * WebSocket URL to NotifierCdpClient. AutoLoginAndNavigateAsync then uses that client to tell
 * whether the page is signed in, fills and submits the login form when it is not, and moves to the
 * chat or the chat list. Progress steps are appended to a local log, and failures end in a message
 * box instead of an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GalbeRa
{
    /// <summary>
    /// Carries the DevTools WebSocket URL chosen by TryFindConnection, which sets it only after
    /// IsSecureLocalDevToolsWebSocketUrl has accepted it.
    /// </summary>
    internal sealed class NotifierChromeConnection
    {
        internal string WebSocketUrl { get; set; }
    }

    /// <summary>
    /// DevTools Protocol client over one WebSocket: each command gets a new id, and the reply with
    /// that id is read before the next command can start. ConnectAsync must run before any other
    /// call, and Dispose aborts the socket.
    /// </summary>
    internal sealed class NotifierCdpClient : IDisposable
    {
        /// <summary>
        /// A single 4 MiB limit covers both the size of a reassembled incoming message and the
        /// serializer's maximum JSON length.
        /// </summary>
        private const int MaximumMessageBytes = 4 * 1024 * 1024;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly Uri _endpoint;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = MaximumMessageBytes };
        /// <summary>
        /// Lets only one command use the socket at a time; SendCommandAsync reads replies inline,
        /// so overlapping commands would consume each other's responses.
        /// </summary>
        private readonly SemaphoreSlim _commandLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Incremented before use, so the first command id is 1.
        /// </summary>
        private int _nextId;

        internal NotifierCdpClient(string webSocketUrl, int expectedPort)
        {
            if (!ItemManiaChatLauncher.IsSecureLocalDevToolsWebSocketUrl(webSocketUrl, expectedPort)) throw new ArgumentException("로컬 브라우저 자동화 주소가 올바르지 않습니다.", "webSocketUrl");
            _endpoint = new Uri(webSocketUrl);
            _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        }

        internal async Task ConnectAsync(CancellationToken token)
        {
            await _socket.ConnectAsync(_endpoint, token);
            // The browser reports JavaScript dialogs, which TryDismissDialogAsync answers, only
            // while the Page domain is enabled.
            await SendCommandAsync("Page.enable", null, token);
        }

        internal async Task NavigateAsync(string url, CancellationToken token)
        {
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) || !string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                (!string.Equals(target.Host, "itemmania.com", StringComparison.OrdinalIgnoreCase) && !target.Host.EndsWith(".itemmania.com", StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("아이템매니아 주소만 열 수 있습니다.", "url");
            await SendCommandAsync("Page.navigate", new Dictionary<string, object> { { "url", url } }, token);
        }

        /// <summary>
        /// Returns true only when the browser accepted the dismiss command. When no dialog is open,
        /// the error reply makes SendCommandAsync throw and the result is false, so callers read
        /// true as "a dialog was showing". Cancellation is still rethrown.
        /// </summary>
        internal async Task<bool> TryDismissDialogAsync(CancellationToken token)
        {
            try
            {
                await SendCommandAsync("Page.handleJavaScriptDialog", new Dictionary<string, object> { { "accept", false } }, token);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        internal async Task<string> EvaluateStringAsync(string expression, CancellationToken token)
        {
            object value = await EvaluateAsync(expression, token);
            // A missing or null value comes back as an empty string, not null.
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal async Task<bool> EvaluateBooleanAsync(string expression, CancellationToken token)
        {
            // Wrapping the expression in Boolean(...) makes the page return a real JavaScript
            // boolean for any truthy or falsy result. A result without a value field is null and
            // counts as false.
            object value = await EvaluateAsync("Boolean(" + expression + ")", token);
            return value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the expression about every 250 ms until it is true or the timeout passes, and
        /// returns false on timeout instead of throwing. Evaluation errors, such as those raised
        /// while a navigation replaces the page, are ignored and retried, but cancellation still
        /// throws. With 20 seconds this means at most about 80 checks, fewer when each evaluation
        /// is slow.
        /// </summary>
        internal async Task<bool> WaitForConditionAsync(string expression, TimeSpan timeout, CancellationToken token)
        {
            DateTime deadline = DateTime.UtcNow.Add(timeout);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (await EvaluateBooleanAsync(expression, token)) return true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }
                await Task.Delay(250, token);
            }
            return false;
        }

        private async Task<object> EvaluateAsync(string expression, CancellationToken token)
        {
            // returnByValue asks for the result as plain JSON instead of a remote object handle,
            // and awaitPromise makes a promise-returning expression report its settled value.
            Dictionary<string, object> response = await SendCommandAsync("Runtime.evaluate",
                new Dictionary<string, object> { { "expression", expression }, { "returnByValue", true }, { "awaitPromise", true } }, token);
            // The reply is nested as {id, result: {result: {type, value}}}. GetDictionary
            // substitutes empty dictionaries for missing levels, so an absent value gives null
            // rather than an exception.
            Dictionary<string, object> result = GetDictionary(response, "result");
            Dictionary<string, object> remoteObject = GetDictionary(result, "result");
            object value;
            return remoteObject.TryGetValue("value", out value) ? value : null;
        }

        /// <summary>
        /// Sends one command and then reads messages until the reply with the same id arrives. It
        /// throws when the socket is not open, when a close frame arrives, when a message exceeds
        /// the size limit, or when the reply carries an error.
        /// </summary>
        private async Task<Dictionary<string, object>> SendCommandAsync(string method, Dictionary<string, object> parameters, CancellationToken token)
        {
            await _commandLock.WaitAsync(token);
            try
            {
                if (_socket.State != WebSocketState.Open) throw new InvalidOperationException("브라우저 자동화 연결이 닫혀 있습니다.");
                int id = Interlocked.Increment(ref _nextId);
                string json = _serializer.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } });
                byte[] outgoing = Encoding.UTF8.GetBytes(json);
                await _socket.SendAsync(new ArraySegment<byte>(outgoing), WebSocketMessageType.Text, true, token);

                // Each receive fills this 32 KiB buffer. A message that spans several frames is
                // collected in the MemoryStream until EndOfMessage.
                byte[] buffer = new byte[32 * 1024];
                while (true)
                {
                    using (MemoryStream message = new MemoryStream())
                    {
                        WebSocketReceiveResult received;
                        do
                        {
                            received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                            if (received.MessageType == WebSocketMessageType.Close) throw new InvalidOperationException("브라우저 자동화 연결이 종료되었습니다.");
                            message.Write(buffer, 0, received.Count);
                            // The size is checked after every chunk, so an oversized reply stops
                            // at the first chunk that passes 4 MiB.
                            if (message.Length > MaximumMessageBytes) throw new InvalidOperationException("브라우저 응답이 허용 크기를 초과했습니다.");
                        }
                        while (!received.EndOfMessage);
                        // Binary messages are skipped; only text frames can hold the JSON reply.
                        if (received.MessageType != WebSocketMessageType.Text) continue;
                        string incoming = Encoding.UTF8.GetString(message.ToArray());
                        Dictionary<string, object> response = _serializer.DeserializeObject(incoming) as Dictionary<string, object>;
                        object responseId;
                        // Events, which carry no id, and replies to other ids are dropped while
                        // reading continues.
                        if (response == null || !response.TryGetValue("id", out responseId) || Convert.ToInt32(responseId, CultureInfo.InvariantCulture) != id) continue;
                        if (response.ContainsKey("error")) throw new InvalidOperationException("브라우저 자동화 명령을 처리하지 못했습니다.");
                        return response;
                    }
                }
            }
            finally
            {
                // Released in finally so that a failed or cancelled command does not block later
                // commands.
                _commandLock.Release();
            }
        }

        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            object value;
            Dictionary<string, object> result;
            // Returns a new empty dictionary when the source is null, the key is missing or the
            // value is not a JSON object.
            return source != null && source.TryGetValue(key, out value) && (result = value as Dictionary<string, object>) != null ? result : new Dictionary<string, object>();
        }

        public void Dispose()
        {
            // Abort closes the socket without a close handshake. Its errors are ignored so the
            // socket and the lock are still disposed.
            try { _socket.Abort(); } catch { }
            _socket.Dispose();
            _commandLock.Dispose();
        }
    }

    internal static class ItemManiaChatLauncher
    {
        private const string ChatBaseUrl = "https://www.itemmania.com/myroom/chat/new_chat.html";
        private const string ChatListUrl = "https://www.itemmania.com/myroom/chat/list.html";
        private const string LoginProbeUrl = "https://www.itemmania.com/myroom/sell/sell_regist.html?page=5&strRelationType=";
        /// <summary>
        /// True only when no logout control exists and the user_id and user_password fields and the
        /// g_LOGIN_FORM form are all present.
        /// </summary>
        private const string LoginFormCondition =
            "!document.querySelector('a[href*=\"logout\"], [onclick*=\"logout\"], [data-action*=\"logout\"], [data-logout]') && !!document.getElementById('user_id') && !!document.getElementById('user_password') && !!document.forms['g_LOGIN_FORM']";
        /// <summary>
        /// True once the document is past loading, the host contains itemmania.com and any logout
        /// link or control is found. A logout control is the only sign taken as a signed-in
        /// session.
        /// </summary>
        private const string AuthenticatedCondition =
            "document.readyState !== 'loading' && location.hostname.indexOf('itemmania.com') >= 0 && !!document.querySelector('a[href*=\"logout\"], [onclick*=\"logout\"], [data-action*=\"logout\"], [data-logout]')";

        /// <summary>
        /// Returns at once when the notification is null or cannot open a chat. Otherwise it loads
        /// the server-side credential for this account and id and opens the chat URL; any failure
        /// is shown in a message box.
        /// </summary>
        internal static async Task OpenAsync(IWin32Window owner, ProductNotificationEvent notification, NotificationAuthSession session, CancellationToken token)
        {
            if (notification == null || !notification.CanOpenChat) return;
            string identifier = NotifierMainForm.ExtractAccountIdentifier(notification);
            MarketplaceServerCredential credential = null;
            try
            {
                credential = await new FirebaseMarketplaceCredentialClient().LoadAsync(session, notification.AccountIndex, identifier, token);
                // Signs in with the identifier from the loaded credential, not the one extracted
                // from the notification.
                await OpenProfileAsync(owner, notification.AccountIndex, credential.Identifier, credential.Password, BuildChatUrl(notification), true);
            }
            catch (Exception exception)
            {
                MessageBox.Show(owner, exception.Message, "서버 로그인 정보 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // Clear runs after success and after failure, but only when a credential was
                // actually loaded.
                if (credential != null) credential.Clear();
            }
        }

        /// <summary>
        /// Works like OpenAsync but ends on the chat list, and the message box wording treats it as
        /// a login window.
        /// </summary>
        internal static async Task OpenLoginFromServerAsync(IWin32Window owner, int accountIndex, string expectedId, NotificationAuthSession session, CancellationToken token)
        {
            MarketplaceServerCredential credential = null;
            try
            {
                credential = await new FirebaseMarketplaceCredentialClient().LoadAsync(session, accountIndex, expectedId, token);
                await OpenProfileAsync(owner, accountIndex, credential.Identifier, credential.Password, ChatListUrl, false);
            }
            catch (Exception exception)
            {
                MessageBox.Show(owner, exception.Message, "서버 로그인 정보 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                if (credential != null) credential.Clear();
            }
        }

        internal static Task OpenLoginAsync(IWin32Window owner, int accountIndex, string expectedId)
        {
            // The password comes from the local store. An empty result is reported by
            // OpenProfileAsync, not here.
            return OpenProfileAsync(owner, accountIndex, expectedId, ItemManiaLocalCredentialStore.Load(accountIndex, expectedId), ChatListUrl, false);
        }

        internal static Task OpenLoginAsync(IWin32Window owner, int accountIndex, string expectedId, string password)
        {
            return OpenProfileAsync(owner, accountIndex, expectedId, password, ChatListUrl, false);
        }

        internal static bool HasProfile(int accountIndex, string expectedId)
        {
            if (!NotifierAccountLimits.IsValid(accountIndex) || string.IsNullOrWhiteSpace(expectedId)) return false;
            // True once OpenProfileAsync has written the marker for this account and id in the
            // profile folder.
            return File.Exists(Path.Combine(GetProfileFolder(accountIndex, expectedId), "torberio-account.txt"));
        }

        private static async Task OpenProfileAsync(IWin32Window owner, int accountIndex, string expectedId, string password, string destinationUrl, bool openingChat)
        {
            // Returns silently for an invalid index or a blank id; only a missing password is
            // reported to the user.
            if (!NotifierAccountLimits.IsValid(accountIndex) || string.IsNullOrWhiteSpace(expectedId)) return;
            if (string.IsNullOrEmpty(password))
            {
                MessageBox.Show(owner, "자동 로그인에 사용할 비밀번호가 저장되어 있지 않습니다.", "로그인 정보 필요", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string profileFolder = GetProfileFolder(accountIndex, expectedId);
            string markerPath = Path.Combine(profileFolder, "torberio-account.txt");
            // Checked before the folder is created, so only the first run for this account and id
            // writes the marker.
            bool firstConnection = !File.Exists(markerPath);

            try
            {
                LogFlow("open-start account=" + (accountIndex + 1).ToString(CultureInfo.InvariantCulture));
                string browser = FindBrowser();
                if (browser == null) throw new FileNotFoundException("Google Chrome 또는 Microsoft Edge를 찾지 못했습니다.");

                Directory.CreateDirectory(profileFolder);
                // Written before the browser starts, so the launched profile already has the
                // password manager turned off.
                PrepareProfilePreferences(profileFolder);
                if (firstConnection)
                {
                    // The marker records the one-based account number and the trimmed id, written
                    // as UTF-8 without a byte order mark.
                    File.WriteAllText(markerPath, "account=" + (accountIndex + 1).ToString(CultureInfo.InvariantCulture) + Environment.NewLine + "itemmania_id=" + expectedId.Trim(), new UTF8Encoding(false));
                }

                // The browser opens the login form with the probe page as returnUrl, and
                // WaitForConnectionAsync searches for a page target with exactly this URL.
                string startUrl = BuildLoginUrl(LoginProbeUrl);
                int debugPort = GetDebugPort(accountIndex);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = browser;
                startInfo.Arguments = "--new-window --remote-debugging-address=127.0.0.1 --remote-debugging-port=" + debugPort.ToString(CultureInfo.InvariantCulture) +
                    " --user-data-dir=\"" + profileFolder + "\" --disable-sync --disable-save-password-bubble --disable-features=PasswordManagerOnboarding,PasswordLeakDetection --no-first-run --no-default-browser-check \"" + startUrl + "\"";
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                // Only the launch matters here; the process handle is disposed at once while the
                // browser keeps running.
                Process.Start(startInfo)?.Dispose();
                LogFlow("browser-started");

                // One 45-second budget covers finding the target, connecting, signing in and
                // navigating; when it runs out, an OperationCanceledException is raised.
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                {
                    NotifierChromeConnection connection = await WaitForConnectionAsync(debugPort, startUrl, timeout.Token);
                    LogFlow("target-selected");
                    // The client is disposed after navigation, but the browser window stays open
                    // for the user.
                    using (NotifierCdpClient client = new NotifierCdpClient(connection.WebSocketUrl, debugPort))
                    {
                        await client.ConnectAsync(timeout.Token);
                        LogFlow("cdp-connected");
                        await AutoLoginAndNavigateAsync(client, expectedId.Trim(), password, destinationUrl, timeout.Token);
                        LogFlow("open-complete");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the 45-second budget expires. Task.Delay cancellations derive from
                // OperationCanceledException, so they land here as well.
                LogFlow("open-timeout");
                MessageBox.Show(owner, "전용 브라우저에 자동화 연결을 하지 못했습니다.\r\n이 계정의 기존 Chrome/Edge 창을 모두 닫은 뒤 다시 시도해 주세요.", "브라우저 연결 시간 초과", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception exception)
            {
                LogFlow("open-error " + exception.GetType().Name + " " + exception.Message);
                // Other failures show their message, with the window named chat or login depending
                // on openingChat.
                MessageBox.Show(owner, (openingChat ? "채팅창" : "로그인 창") + "을 자동으로 열지 못했습니다.\r\n" + exception.Message, "아이템매니아 연결 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Waits for the page, dismisses any dialog and checks whether the user is signed in. If
        /// not, it makes sure the login form is present, reloading the login page when needed, then
        /// submits the credentials and polls for success. Every successful path ends in
        /// NavigateToDestinationAsync.
        /// </summary>
        private static async Task AutoLoginAndNavigateAsync(NotifierCdpClient client, string identifier, string password, string destinationUrl, CancellationToken token)
        {
            LogFlow("login-flow-start");
            await client.WaitForConditionAsync("document.readyState !== 'loading'", TimeSpan.FromSeconds(20), token);
            LogFlow("document-ready");
            // Any dialog left on the start page would block evaluation, so it is dismissed here;
            // the result does not matter.
            await client.TryDismissDialogAsync(token);

            bool authenticated = await client.EvaluateBooleanAsync(AuthenticatedCondition, token);
            LogFlow("initial-authenticated=" + authenticated);
            if (!authenticated)
            {
                bool hasLoginForm = await client.EvaluateBooleanAsync(LoginFormCondition, token);
                LogFlow("initial-login-form=" + hasLoginForm);
                if (!hasLoginForm)
                {
                    // Neither signed in nor on the form, so the login page is reloaded, waiting up
                    // to 20 seconds for either state.
                    await client.NavigateAsync(BuildLoginUrl(LoginProbeUrl), token);
                    bool loginPageReady = await client.WaitForConditionAsync(
                        "(" + LoginFormCondition + ") || (" + AuthenticatedCondition + ")", TimeSpan.FromSeconds(20), token);
                    if (!loginPageReady) throw new InvalidOperationException("아이템매니아 로그인 화면을 불러오지 못했습니다.");
                    authenticated = await client.EvaluateBooleanAsync(AuthenticatedCondition, token);
                    // The form is checked only when the reload did not already show a signed-in
                    // page.
                    hasLoginForm = !authenticated && await client.EvaluateBooleanAsync(LoginFormCondition, token);
                }

                if (authenticated)
                {
                    await NavigateToDestinationAsync(client, destinationUrl, token);
                    return;
                }

                if (!hasLoginForm) throw new InvalidOperationException("아이템매니아 로그인 입력란을 찾지 못했습니다.");

                LogFlow("submitting-login");
                // Base64 keeps quotes, backslashes and non-ASCII characters from breaking the
                // script's string literals; for example, a'b becomes YSdi. In the page, d()
                // reverses it with atob and then escape plus decodeURIComponent, which restores
                // UTF-8 text.
                string idBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(identifier));
                string passwordBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
                // Sets each field and fires input and change events so page scripts notice the
                // values. It then clicks a submit button, or falls back to requestSubmit or
                // submit, and returns 'missing-form' if any element has disappeared.
                string script =
                    "(function(){function d(v){return decodeURIComponent(escape(atob(v)));}" +
                    "function s(e,v){e.focus();e.value=v;e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));}" +
                    "var i=document.getElementById('user_id'),p=document.getElementById('user_password'),f=document.forms['g_LOGIN_FORM'];" +
                    "if(!i||!p||!f)return 'missing-form';s(i,d('" + idBase64 + "'));s(p,d('" + passwordBase64 + "'));" +
                    "var b=f.querySelector('button[type=submit],input[type=submit]');if(b)b.click();else if(f.requestSubmit)f.requestSubmit();else f.submit();return 'submitted';})()";
                string submitResult = await client.EvaluateStringAsync(script, token);
                LogFlow("submit-result=" + submitResult);
                if (!string.Equals(submitResult, "submitted", StringComparison.Ordinal)) throw new InvalidOperationException("아이템매니아 로그인 입력란을 찾지 못했습니다.");

                // Polls every 350 ms for up to 35 seconds. A dialog appearing means the site
                // rejected the sign-in, and finding a logout control means success. As in
                // WaitForConditionAsync, an evaluation error while the page navigates after the
                // submit is swallowed and the next poll retries.
                DateTime loginDeadline = DateTime.UtcNow.AddSeconds(35);
                while (DateTime.UtcNow < loginDeadline)
                {
                    token.ThrowIfCancellationRequested();
                    // The delay comes before each check, giving the submit time to start its
                    // navigation.
                    await Task.Delay(350, token);
                    if (await client.TryDismissDialogAsync(token))
                        throw new InvalidOperationException("아이템매니아 로그인 경고가 발생했습니다. 저장한 아이디와 비밀번호를 확인해 주세요.");
                    try
                    {
                        if (await client.EvaluateBooleanAsync(AuthenticatedCondition, token))
                        {
                            authenticated = true;
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                    }
                }

                // Reached when the 35-second deadline passes without finding a logout control.
                if (!authenticated) throw new InvalidOperationException("아이템매니아 로그인 성공을 확인하지 못했습니다.");
            }

            // Also reached directly when the first check already found a signed-in page.
            LogFlow("authenticated-before-destination");

            await NavigateToDestinationAsync(client, destinationUrl, token);
        }

        private static string BuildLoginUrl(string returnUrl)
        {
            // A null returnUrl falls back to the probe page. Escaping keeps the return URL's own
            // query string inside the returnUrl parameter.
            return "https://www.itemmania.com/portal/user/p_login_form.html?returnUrl=" + Uri.EscapeDataString(returnUrl ?? LoginProbeUrl);
        }

        /// <summary>
        /// Navigates, waits up to 15 seconds for the document (the result is ignored) and pauses
        /// 500 ms. A dialog at that point is taken as the site refusing the session and becomes an
        /// error.
        /// </summary>
        private static async Task NavigateToDestinationAsync(NotifierCdpClient client, string destinationUrl, CancellationToken token)
        {
            LogFlow("destination-navigation-start");
            await client.NavigateAsync(destinationUrl, token);
            await client.WaitForConditionAsync("document.readyState !== 'loading'", TimeSpan.FromSeconds(15), token);
            await Task.Delay(500, token);
            if (await client.TryDismissDialogAsync(token)) throw new InvalidOperationException("로그인 세션이 확인되지 않아 채팅창을 열지 못했습니다.");
            LogFlow("destination-navigation-complete");
        }

        /// <summary>
        /// Appends a line with a local timestamp to a log under LocalApplicationData\GalbeRa. Every
        /// error is ignored, so logging never interrupts the flow.
        /// </summary>
        private static void LogFlow(string message)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalbeRa");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "itemmania-chat-flow.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Port 18771 plus the zero-based index: index 0 gives 18771 and index 2 gives 18773. This
        /// lets several account browsers be debugged at once.
        /// </summary>
        internal static int GetDebugPort(int accountIndex)
        {
            if (!NotifierAccountLimits.IsValid(accountIndex)) throw new ArgumentOutOfRangeException("accountIndex");
            return 18771 + accountIndex;
        }

        internal static bool IsSecureLocalDevToolsWebSocketUrl(string webSocketUrl, int expectedPort)
        {
            Uri uri;
            // Requires an absolute ws URL on a loopback host, the given port and a path starting
            // with /devtools/.
            return Uri.TryCreate(webSocketUrl, UriKind.Absolute, out uri) &&
                string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase) && uri.IsLoopback && uri.Port == expectedPort &&
                uri.AbsolutePath.StartsWith("/devtools/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks about every 300 ms until a target is found or the token is cancelled. For the
        /// first 2 seconds only the exact start URL is accepted; after that, an ItemMania page the
        /// profile was already redirected to is accepted too.
        /// </summary>
        private static async Task<NotifierChromeConnection> WaitForConnectionAsync(int port, string expectedUrl, CancellationToken token)
        {
            Stopwatch waitTimer = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                NotifierChromeConnection connection = TryFindConnection(port, expectedUrl, waitTimer.Elapsed >= TimeSpan.FromSeconds(2));
                if (connection != null) return connection;
                await Task.Delay(300, token);
            }
        }

        private static NotifierChromeConnection TryFindConnection(int port, string expectedUrl, bool allowAuthenticatedRedirect)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/json/list");
                request.Method = "GET";
                // No proxy and 700 ms timeouts make a port that is not listening yet fail fast, so
                // the loop tries again.
                request.Proxy = null;
                request.KeepAlive = false;
                request.Timeout = 700;
                request.ReadWriteTimeout = 700;
                string json;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                    json = reader.ReadToEnd();

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                object parsed = serializer.DeserializeObject(json);
                // A JSON array deserializes to an object array; any other shape yields null.
                IEnumerable targets = parsed as IEnumerable;
                if (targets == null) return null;
                NotifierChromeConnection redirectedConnection = null;
                foreach (object item in targets)
                {
                    Dictionary<string, object> target = item as Dictionary<string, object>;
                    if (target == null) continue;
                    string type = target.TryGetValue("type", out object value) ? Convert.ToString(value) : "";
                    string actualUrl = target.TryGetValue("url", out object actualValue) ? Convert.ToString(actualValue) : "";
                    string webSocketUrl = target.TryGetValue("webSocketDebuggerUrl", out object socketValue) ? Convert.ToString(socketValue) : "";
                    // An exact, case-insensitive match on the start URL is returned at once.
                    // Otherwise the first qualifying redirected page is kept as a fallback.
                    if (string.Equals(type, "page", StringComparison.OrdinalIgnoreCase) && string.Equals(actualUrl, expectedUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!IsSecureLocalDevToolsWebSocketUrl(webSocketUrl, port)) continue;
                        return new NotifierChromeConnection { WebSocketUrl = webSocketUrl };
                    }
                    if (allowAuthenticatedRedirect && redirectedConnection == null && string.Equals(type, "page", StringComparison.OrdinalIgnoreCase) && IsSafeItemManiaRedirectUrl(actualUrl) && IsSecureLocalDevToolsWebSocketUrl(webSocketUrl, port))
                    {
                        redirectedConnection = new NotifierChromeConnection { WebSocketUrl = webSocketUrl };
                    }
                }
                return redirectedConnection;
            }
            catch
            {
            }
            // Any failure, such as a refused connection, a timeout or unreadable JSON, returns
            // null so the caller keeps polling.
            return null;
        }

        private static bool IsSafeItemManiaRedirectUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(uri.Host, "www.itemmania.com", StringComparison.OrdinalIgnoreCase) || string.Equals(uri.Host, "itemmania.com", StringComparison.OrdinalIgnoreCase)) &&
                !uri.AbsolutePath.StartsWith("/myroom/chat/new_chat.html", StringComparison.OrdinalIgnoreCase);
        }

        internal static string BuildChatUrl(ProductNotificationEvent notification)
        {
            // Any chat type other than buy, including null, becomes sell. A null notification
            // gives an empty tid.
            string type = string.Equals(notification?.ChatType, "buy", StringComparison.OrdinalIgnoreCase) ? "buy" : "sell";
            string url = ChatBaseUrl + "?tid=" + Uri.EscapeDataString(notification?.TradeId ?? "") + "&type=" + type;
            string channelNo = (notification?.ChatChannelNo ?? "").Trim();
            // For example, buy with trade T1 and no channel gives ...?tid=T1&type=buy&c_type=apl;
            // with channel 7 it ends in &channel_no=7 instead.
            return channelNo.Length > 0
                ? url + "&channel_no=" + Uri.EscapeDataString(channelNo)
                : url + "&c_type=apl";
        }

        /// <summary>
        /// Builds the folder name from the two-digit one-based account number and the first 12 hex
        /// digits of a SHA-256 of the trimmed, lower-cased id, for example account-01-&lt;12
        /// hex&gt;. Ids that differ only in case or surrounding spaces share one folder. expectedId
        /// must not be null.
        /// </summary>
        private static string GetProfileFolder(int accountIndex, string expectedId)
        {
            string normalizedId = expectedId.Trim().ToLowerInvariant();
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalizedId))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalbeRa",
                "ItemManiaProfiles",
                "account-" + (accountIndex + 1).ToString("00", CultureInfo.InvariantCulture) + "-" + hash);
        }

        private static string FindBrowser()
        {
            string[] candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
            };
            // Returns the first existing path in the listed order, Chrome before Edge, or null
            // when none exists.
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Merges settings into the existing Preferences JSON so other settings survive. If parsing
        /// throws, the file is left as it was and the error is logged. If it parses to something
        /// other than an object, the file is replaced with just these keys.
        /// </summary>
        private static void PrepareProfilePreferences(string profileFolder)
        {
            try
            {
                string defaultFolder = Path.Combine(profileFolder, "Default");
                string preferencesPath = Path.Combine(defaultFolder, "Preferences");
                Directory.CreateDirectory(defaultFolder);

                Dictionary<string, object> root = new Dictionary<string, object>(StringComparer.Ordinal);
                if (File.Exists(preferencesPath))
                {
                    string existingJson = File.ReadAllText(preferencesPath, Encoding.UTF8);
                    Dictionary<string, object> existing = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.DeserializeObject(existingJson) as Dictionary<string, object>;
                    if (existing != null) root = existing;
                }

                root["credentials_enable_service"] = false;
                root["credentials_enable_autosignin"] = false;
                root["password_manager_leak_detection"] = false;
                object profileValue;
                // An existing profile object is kept, and only its password_manager_enabled entry
                // is changed.
                Dictionary<string, object> profile = root.TryGetValue("profile", out profileValue) ? profileValue as Dictionary<string, object> : null;
                if (profile == null) profile = new Dictionary<string, object>(StringComparer.Ordinal);
                profile["password_manager_enabled"] = false;
                root["profile"] = profile;

                string updatedJson = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Serialize(root);
                File.WriteAllText(preferencesPath, updatedJson, new UTF8Encoding(false));
                LogFlow("password-manager-disabled");
            }
            catch (Exception exception)
            {
                LogFlow("password-manager-disable-error " + exception.GetType().Name);
            }
        }
    }
}

/*
 * Sends one authenticated heartbeat for the signed-in notifier user. It checks the session, posts
 * a small JSON body with the ID token as a Bearer header, and turns the HTTP status into an
 * exception. A 401 or 403 raises NotificationAuthException, while any other non-2xx status raises
 * InvalidOperationException, so callers can tell a lost session from a server fault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GalbeRa
{
    /// <summary>
    /// Tells the server that this notifier is running for the signed-in user.
    /// </summary>
    internal sealed class NotifierClientHeartbeatService
    {
        private const string HeartbeatUrl = "https://functions.example/notifierClientHeartbeat";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        internal async Task SendAsync(NotificationAuthSession session, CancellationToken token)
        {
            // Checked before any network call, so a missing user id or token never reaches the
            // server.
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
            {
                throw new NotificationAuthException("접속 상태를 보낼 알림 프로그램 로그인 세션이 없습니다.", true);
            }
            // The body is {"app_version":"1.22"}; the server identifies the user only through the
            // token.
            var payload = new Dictionary<string, object> { { "app_version", "1.22" } };
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + session.IdToken } };
            NotificationHttpResponse response = await NotificationHttpClient.SendAsync(
                HeartbeatUrl, "POST", "application/json; charset=utf-8",
                Serializer.Serialize(payload), headers, token).ConfigureAwait(false);
            if (response.StatusCode == 401 || response.StatusCode == 403)
            {
                throw new NotificationAuthException("알림 프로그램 로그인 세션이 만료되었거나 접속 상태 전송 권한이 없습니다.", true);
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new InvalidOperationException("접속 상태 서버가 응답하지 않았습니다. (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")");
            }
        }

        internal static bool VerifyForSelfTest()
        {
            return HeartbeatUrl.EndsWith("/notifierClientHeartbeat", StringComparison.Ordinal);
        }
    }
}

/*
 * Test helper that signs in against the test server over HTTP and edits the JSON data file that
 * server reads, always under the single user UserId. Every edit goes through ChangeUser, which
 * loads the whole file, lets a lambda change that user's dictionary, and swaps the rewritten file
 * into place. Child supplies the nested dictionaries, creating any that are missing. Test
 * parallelization is turned off for the assembly, so the shared file and lastCreatedUtc are only
 * touched by one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalbeRa.Tests
{
    /// <summary>
    /// The stand-in servers (stubs/Servers) that stubs/run starts for the tests, and their data file.
    /// </summary>
    internal static class StubServer
    {
        internal const string Email = "seller@example.com", Password = "stub-pass-1234", UserId = "stub-user-0001";
        internal const int CredentialAccountIndex = 0;
        internal const string CredentialId = "maniaseller01";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Latest createdAt handed out so far, cut to whole milliseconds. It is static and
        /// unlocked, so the increasing order of ids depends on tests running one at a time.
        /// </summary>
        private static DateTime lastCreatedUtc;

        internal static string DataPath
        {
            // Throws instead of falling back to a default, so every file access fails with this
            // message when the variable is missing.
            get { return Environment.GetEnvironmentVariable("STUB_DATA") ?? throw new InvalidOperationException("STUB_DATA is not set: run the tests through stubs/run."); }
        }

        /// <summary>
        /// Signs in at the stand-in's identity endpoint and returns the session as the program holds
        /// it behind the licence check, which the stand-in always refuses.
        /// </summary>
        internal static NotificationAuthSession SignIn()
        {
            string body = Serializer.Serialize(new Dictionary<string, object> { { "email", Email }, { "password", Password }, { "returnSecureToken", true } });
            NotificationHttpResponse response = NotificationHttpClient.SendAsync(
                "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=stub", "POST",
                "application/json; charset=utf-8", body, null, CancellationToken.None).GetAwaiter().GetResult();
            if (response.StatusCode != 200) throw new InvalidOperationException("Stand-in sign-in failed: HTTP " + response.StatusCode);
            Dictionary<string, object> result = FirebaseNotificationAuthClient.DeserializeObject(response.Body);
            Func<string, string> read = key => FirebaseNotificationAuthClient.GetString(result, key);
            // The expiry is set locally to 3540 seconds from now rather than read from the
            // response. The licence is also filled in locally as an active buyer licence for 30
            // days.
            return new NotificationAuthSession
            {
                UserId = read("localId"),
                Email = read("email"),
                IdToken = read("idToken"),
                RefreshToken = read("refreshToken"),
                TokenExpiresUtc = DateTime.UtcNow.AddSeconds(3540),
                License = new NotificationLicenseInfo { Status = "active", Role = "buyer", ExpiresAtUtc = DateTime.UtcNow.AddDays(30) }
            };
        }

        /// <summary>
        /// Event ids start with createdAt to the millisecond; calls without a time step past the last
        /// one, so consecutive events get increasing ids.
        /// </summary>
        internal static ProductNotificationEvent AddEvent(string message, int accountIndex = 0, string kind = "information", string tradeId = "",
            string chatType = "", string chatChannelNo = "", string marketplaceAccountId = "", DateTime? createdAtUtc = null)
        {
            DateTime created = DateTime.SpecifyKind(createdAtUtc ?? DateTime.UtcNow, DateTimeKind.Utc);
            // Drops sub-millisecond ticks, so 12:00:00.1234567 becomes 12:00:00.123, matching the
            // precision of the stored createdAt text.
            created = created.AddTicks(-(created.Ticks % TimeSpan.TicksPerMillisecond));
            // Only generated times are bumped: if the last time was .123 and now also truncates to
            // .123, created becomes .124. An explicit time is kept even when it is earlier, and it
            // only moves lastCreatedUtc forward.
            if (createdAtUtc == null && created <= lastCreatedUtc) created = lastCreatedUtc.AddMilliseconds(1);
            if (created > lastCreatedUtc) lastCreatedUtc = created;
            // A fixed-width 17-digit timestamp comes first, so ids sort by time as text; the hex
            // GUID suffix keeps ids unique within one millisecond.
            string eventId = created.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
            var fields = new Dictionary<string, object>
            {
                { "kind", kind }, { "title", "obrimex 자동재등록" }, { "message", message }, { "sourceDevice", "STUB-PC" },
                { "appVersion", "1.22" }, { "accountIndex", accountIndex }, { "marketplaceAccountId", marketplaceAccountId },
                { "tradeId", tradeId }, { "chatChannelNo", chatChannelNo }, { "chatType", chatType },
                { "createdAt", created.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) }
            };
            ChangeUser(user => Child(user, "events")[eventId] = fields);
            // The file stores kind exactly as passed, but the returned event normalises it: "
            // Warning " becomes "warning", and anything other than warning or success, such as
            // "error", becomes "information".
            kind = kind.Trim().ToLowerInvariant();
            return new ProductNotificationEvent
            {
                EventId = eventId, AccountIndex = accountIndex, Kind = kind == "warning" || kind == "success" ? kind : "information",
                Message = message, SourceDevice = "STUB-PC", AppVersion = "1.22", MarketplaceAccountId = marketplaceAccountId,
                TradeId = tradeId, ChatChannelNo = chatChannelNo, ChatType = chatType, CreatedAtUtc = created
            };
        }

        internal static void RemoveEvent(string eventId)
        {
            // Removing an id that is not present changes nothing, but the file is still rewritten.
            ChangeUser(user => Child(user, "events").Remove(eventId));
        }

        internal static void ClearEvents()
        {
            ChangeUser(user =>
            {
                // Replaces both collections wholesale; the user's other fields are kept.
                user["events"] = new Dictionary<string, object>();
                user["annotations"] = new Dictionary<string, object>();
            });
        }

        internal static string ReadData()
        {
            return File.ReadAllText(DataPath, Encoding.UTF8);
        }

        /// <summary>When the stand-in last recorded a heartbeat for the user, or null.</summary>
        internal static DateTime? LastHeartbeatUtc()
        {
            var data = (Dictionary<string, object>)Serializer.DeserializeObject(ReadData());
            // Missing "users" or user entries are created only in memory and never saved. A
            // missing or non-string value gives null.
            var value = Child(Child(data, "users"), UserId)["lastHeartbeatAt"] as string;
            // AdjustToUniversal keeps the result in UTC when the text carries a zone such as a
            // trailing Z.
            return value == null ? (DateTime?)null : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Written beside the data file and renamed over it, so the stand-in never reads half a file.
        /// </summary>
        private static void ChangeUser(Action<Dictionary<string, object>> change)
        {
            var data = (Dictionary<string, object>)Serializer.DeserializeObject(ReadData());
            change(Child(Child(data, "users"), UserId));
            string temporary = DataPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, Serializer.Serialize(data), new UTF8Encoding(false));
            // File.Replace needs DataPath to exist already; null means no backup copy is kept.
            File.Replace(temporary, DataPath, null);
        }

        private static Dictionary<string, object> Child(Dictionary<string, object> parent, string key)
        {
            object value;
            // A missing key or a non-dictionary value is replaced by a new empty dictionary
            // attached to the parent, so changes made through the returned object end up in the
            // saved data.
            if (!parent.TryGetValue(key, out value) || !(value is Dictionary<string, object>)) parent[key] = value = new Dictionary<string, object>();
            return (Dictionary<string, object>)value;
        }
    }
}

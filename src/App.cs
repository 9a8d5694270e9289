/*
 * Reads, annotates and clears a signed-in user's product notification history over HTTP, and keeps
 * per-user settings and a read cursor on disk. GetRecentAsync fetches recent events and saved
 * annotations together, parses both into ProductNotificationEvent objects and merges them by event
 * ID, so a memo and status still show after their event leaves the recent list. Each network
 * method first requires a session with a user ID and ID token, sends the token as a bearer header,
 * and turns 401/403 into NotificationAuthException and other non-2xx codes into
 * InvalidOperationException. Local files go under the local application data folder, and a
 * separate client returns a marketplace credential only when the server echoes the requested
 * account ID.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Speech.Synthesis;
namespace GalbeRa
{
/// <summary>
/// Stateless client for the notification event and annotation collections. Its constants fix page
/// sizes and function endpoints, and its public methods can be called in any order.
/// </summary>
internal sealed class FirebaseProductNotificationReceiver
{
    /// <summary>
    /// Page size for the events query. Only one page is requested, so at most this many of the
    /// newest events are read.
    /// </summary>
    private const int MaximumRecentEvents = 100;
    /// <summary>
    /// Page size for the annotation query. It is also read as a single page.
    /// </summary>
    private const int MaximumSavedEvents = 500;
    private const string ClearEventsUrl = "https://functions.example/clearNotificationEvents";
    private const string SaveAnnotationUrl = "https://functions.example/updateNotificationEventAnnotation";

    internal async Task<List<ProductNotificationEvent>> GetRecentAsync(NotificationAuthSession session, CancellationToken token)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
        {
            throw new NotificationAuthException("알림을 읽을 로그인 세션이 없습니다.", true);
        }

        var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + session.IdToken } };
        // Both requests start before any await, so they run at the same time. They share one
        // header dictionary and one cancellation token.
        var recentRequest = NotificationHttpClient.SendAsync(
            BuildEventsUrl(session.UserId), "GET", null, null, headers, token);
        var savedRequest = NotificationHttpClient.SendAsync(
            BuildAnnotationsUrl(session.UserId), "GET", null, null, headers, token);
        // WhenAll rethrows if either request faults, so neither response is used when one fails.
        await Task.WhenAll(recentRequest, savedRequest).ConfigureAwait(false);
        // Result does not block here, because WhenAll has already completed both tasks.
        NotificationHttpResponse recentResponse = recentRequest.Result;
        NotificationHttpResponse savedResponse = savedRequest.Result;
        // Each response is checked before either is parsed. A 404 passes the check and is treated
        // below as an empty collection.
        ValidateReadResponse(recentResponse);
        ValidateReadResponse(savedResponse);

        // 최근 알림 문서와 메모 문서를 ID 기준으로 합쳐 예전 알림의 메모도 복원한다.
        List<ProductNotificationEvent> recentEvents = recentResponse.StatusCode == 404
            ? new List<ProductNotificationEvent>()
            : ParseEvents(recentResponse.Body, false);
        List<ProductNotificationEvent> savedEvents = savedResponse.StatusCode == 404
            ? new List<ProductNotificationEvent>()
            : ParseEvents(savedResponse.Body, true);
        // Recent events seed the merge, keyed by ordinal ID, so IDs that differ only in case stay
        // separate.
        var merged = recentEvents.ToDictionary(
            item => item.EventId,
            item => item,
            StringComparer.Ordinal);
        // For an event in both lists, the annotation's memo, status and timestamps replace the
        // recent values, even when the saved memo is empty. Example: recent A has memo "" and
        // saved A has memo "call back" with status completed, so the merged A gets both and is
        // flagged as saved.
        foreach (ProductNotificationEvent saved in savedEvents)
        {
            ProductNotificationEvent recent;
            if (merged.TryGetValue(saved.EventId, out recent))
            {
                recent.Memo = saved.Memo;
                recent.HandlingStatus = saved.HandlingStatus;
                recent.UpdatedAtUtc = saved.UpdatedAtUtc;
                recent.CompletedAtUtc = saved.CompletedAtUtc;
                recent.IsSavedAnnotation = true;
                // The four identifiers are filled from the annotation only where the recent
                // event's value is empty. When both have a value, the recent document wins.
                if (recent.MarketplaceAccountId.Length == 0)
                    recent.MarketplaceAccountId = saved.MarketplaceAccountId;
                if (recent.TradeId.Length == 0)
                    recent.TradeId = saved.TradeId;
                if (recent.ChatChannelNo.Length == 0)
                    recent.ChatChannelNo = saved.ChatChannelNo;
                if (recent.ChatType.Length == 0)
                    recent.ChatType = saved.ChatType;
            }
            else
            {
                // An annotation with no matching recent event is kept as it is. Parsing has
                // already set IsSavedAnnotation, so older annotated events stay visible.
                merged[saved.EventId] = saved;
            }
        }
        // The final order is newest CreatedAtUtc first, and equal timestamps are broken by event
        // ID in descending ordinal order. This replaces the per-list order that ParseEvents
        // produced.
        return merged.Values
            .OrderByDescending(item => item.CreatedAtUtc)
            .ThenByDescending(item => item.EventId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Sends the memo and handling status for one event to the annotation endpoint. It throws
    /// instead of returning a result, so callers treat a normal return as success.
    /// </summary>
    internal async Task SaveAnnotationAsync(
        NotificationAuthSession session,
        ProductNotificationEvent notification,
        string status,
        string memo,
        CancellationToken token)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
        {
            throw new NotificationAuthException("메모를 저장할 로그인 세션이 없습니다.", true);
        }
        // The event ID is checked locally with IsValidEventId, so a malformed ID fails before any
        // request is sent.
        if (notification == null || !IsValidEventId(notification.EventId))
        {
            throw new InvalidOperationException("저장할 알림 기록을 선택해 주세요.");
        }
        // The memo is normalized before the length check, so the 1,000-character limit applies to
        // the text that is actually sent.
        string normalizedMemo = NotificationMemoText.Normalize(memo);
        if (normalizedMemo.Length > 1000)
            throw new InvalidOperationException("메모는 1,000자까지 저장할 수 있습니다.");
        var serializer = new JavaScriptSerializer();
        var body = new Dictionary<string, object>
        {
            { "event_id", notification.EventId },
            { "status", NotificationHandlingStatus.Normalize(status) },
            { "memo", normalizedMemo }
        };
        var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + session.IdToken } };
        NotificationHttpResponse response = await NotificationHttpClient.SendAsync(
            SaveAnnotationUrl, "POST", "application/json; charset=utf-8",
            serializer.Serialize(body), headers, token).ConfigureAwait(false);
        // Auth failures are checked first, then 404, which means the server has no event with this
        // ID. Any other status outside 200–299 becomes a generic error that carries the HTTP code.
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            throw new NotificationAuthException("알림 프로그램 로그인 세션이 만료되었거나 저장 권한이 없습니다.", true);
        }
        if (response.StatusCode == 404)
        {
            throw new InvalidOperationException("원본 알림 기록을 찾지 못했습니다. 목록을 새로고침한 뒤 다시 시도해 주세요.");
        }
        if (response.StatusCode < 200 || response.StatusCode >= 300)
        {
            throw new InvalidOperationException("메모 저장 서버가 응답하지 않았습니다. (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")");
        }
    }

    /// <summary>
    /// Asks the clear endpoint to delete events, passing only a minimum age in minutes. What is
    /// selected for deletion is decided by the server.
    /// </summary>
    internal async Task ClearCompletedAsync(NotificationAuthSession session, int minimumAgeMinutes, CancellationToken token)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
        {
            throw new NotificationAuthException("알림 기록을 지울 로그인 세션이 없습니다.", true);
        }

        var serializer = new JavaScriptSerializer();
        // A negative age is clamped to 0 before it is sent, so -5 is sent as 0.
        var body = new Dictionary<string, object>
        {
            { "minimum_age_minutes", Math.Max(0, minimumAgeMinutes) }
        };
        var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + session.IdToken } };
        NotificationHttpResponse response = await NotificationHttpClient.SendAsync(
            ClearEventsUrl,
            "POST",
            "application/json; charset=utf-8",
            serializer.Serialize(body),
            headers,
            token).ConfigureAwait(false);
        // Unlike SaveAnnotationAsync, there is no separate 404 case here, so a 404 gets the
        // generic failure message.
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            throw new NotificationAuthException("알림 프로그램 로그인 세션이 만료되었습니다.", true);
        }
        if (response.StatusCode < 200 || response.StatusCode >= 300)
        {
            throw new InvalidOperationException("알림 기록 삭제 서버가 응답하지 않았습니다. (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")");
        }
    }

    /// <summary>
    /// A 401 and a 403 raise different messages, because a 403 can also mean the subscription has
    /// lapsed. A 404 is deliberately let through so the caller can treat it as an empty list.
    /// </summary>
    private static void ValidateReadResponse(NotificationHttpResponse response)
    {
        if (response.StatusCode == 401) throw new NotificationAuthException("알림 프로그램 로그인 세션이 만료되었습니다.", true);
        if (response.StatusCode == 403) throw new NotificationAuthException("이용권이 만료되었거나 알림 읽기 권한이 없습니다.", true);
        if (response.StatusCode != 404 && (response.StatusCode < 200 || response.StatusCode >= 300))
        {
            throw new InvalidOperationException("알림 서버 응답을 확인하지 못했습니다. (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")");
        }
    }

    /// <summary>
    /// Turns a document-list response into events. The savedAnnotation flag is copied onto each
    /// item so the merge can tell the two sources apart.
    /// </summary>
    private static List<ProductNotificationEvent> ParseEvents(string json, bool savedAnnotation)
    {
        Dictionary<string, object> root = FirebaseNotificationAuthClient.DeserializeObject(json);
        var result = new List<ProductNotificationEvent>();
        // When the response has no documents array, ReadArray yields nothing and the result is an
        // empty list. Entries that are not JSON objects are skipped.
        foreach (object documentValue in ReadArray(root, "documents"))
        {
            var document = documentValue as Dictionary<string, object>;
            if (document == null) continue;
            Dictionary<string, object> fields = FirebaseNotificationAuthClient.GetObject(document, "fields");
            string eventId = FirebaseNotificationAuthClient.GetString(document, "name");
            // The document name is a resource path whose last segment is the ID. If the name has
            // no slash, LastIndexOf returns -1 and the whole name is used.
            eventId = eventId.Substring(eventId.LastIndexOf('/') + 1);
            DateTime createdAtUtc = ReadTimestamp(fields, "createdAt");
            var item = new ProductNotificationEvent
            {
                EventId = eventId,
                AccountIndex = ReadFirestoreInteger(fields, "accountIndex", -1),
                Kind = NormalizeKind(FirebaseNotificationAuthClient.GetFirestoreString(fields, "kind")),
                Title = FirebaseNotificationAuthClient.GetFirestoreString(fields, "title"),
                Message = FirebaseNotificationAuthClient.GetFirestoreString(fields, "message"),
                SourceDevice = FirebaseNotificationAuthClient.GetFirestoreString(fields, "sourceDevice"),
                AppVersion = FirebaseNotificationAuthClient.GetFirestoreString(fields, "appVersion"),
                MarketplaceAccountId = FirebaseNotificationAuthClient.GetFirestoreString(fields, "marketplaceAccountId"),
                TradeId = FirebaseNotificationAuthClient.GetFirestoreString(fields, "tradeId"),
                ChatChannelNo = FirebaseNotificationAuthClient.GetFirestoreString(fields, "chatChannelNo"),
                ChatType = FirebaseNotificationAuthClient.GetFirestoreString(fields, "chatType"),
                CreatedAtUtc = createdAtUtc,
                Memo = NotificationMemoText.Normalize(FirebaseNotificationAuthClient.GetFirestoreString(fields, "memo")),
                HandlingStatus = NotificationHandlingStatus.Normalize(FirebaseNotificationAuthClient.GetFirestoreString(fields, "status")),
                UpdatedAtUtc = ReadTimestamp(fields, "updatedAt"),
                CompletedAtUtc = ReadTimestamp(fields, "completedAt"),
                IsSavedAnnotation = savedAnnotation
            };
            // Items are dropped without notice unless the ID has the expected format, the message
            // is non-empty and createdAt parsed. Annotation documents therefore also need a
            // message and createdAt to survive.
            if (IsValidEventId(item.EventId) && item.Message.Length > 0 && item.CreatedAtUtc != DateTime.MinValue)
            {
                result.Add(item);
            }
        }
        // This sort is by ID only. GetRecentAsync re-sorts the merged result by creation time.
        return result
            .OrderByDescending(item => item.EventId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns DateTime.MinValue when the timestamp is missing or cannot be parsed, and ParseEvents
    /// treats that value as absent. A string with no offset is assumed to be UTC.
    /// </summary>
    private static DateTime ReadTimestamp(Dictionary<string, object> fields, string key)
    {
        DateTimeOffset parsed;
        return DateTimeOffset.TryParse(
            FirebaseNotificationAuthClient.GetFirestoreTimestamp(fields, key),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out parsed)
            ? parsed.UtcDateTime
            : DateTime.MinValue;
    }

    /// <summary>
    /// Array values may arrive as object[] or as ArrayList, so both shapes are accepted. A missing
    /// key, a null parent or any other type yields an empty sequence.
    /// </summary>
    private static IEnumerable<object> ReadArray(Dictionary<string, object> parent, string key)
    {
        object raw;
        if (parent == null || !parent.TryGetValue(key, out raw)) return Array.Empty<object>();
        var objects = raw as object[];
        if (objects != null) return objects;
        var list = raw as System.Collections.ArrayList;
        return list != null ? list.Cast<object>() : Array.Empty<object>();
    }

    /// <summary>
    /// The integer is read as the string under integerValue. A missing value, a non-number or a
    /// value outside the int range returns the fallback, so "2" gives 2 and an absent accountIndex
    /// gives -1.
    /// </summary>
    private static int ReadFirestoreInteger(Dictionary<string, object> fields, string key, int fallback)
    {
        int parsed;
        string integer = FirebaseNotificationAuthClient.GetString(
            FirebaseNotificationAuthClient.GetObject(fields, key), "integerValue");
        return int.TryParse(integer, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Trims and lower-cases the value, then keeps only warning or success. " Warning " becomes
    /// warning, and empty, null or any other value becomes information.
    /// </summary>
    private static string NormalizeKind(string kind)
    {
        string normalized = (kind ?? "").Trim().ToLowerInvariant();
        return normalized == "warning" || normalized == "success" ? normalized : "information";
    }

    /// <summary>
    /// An ID must be exactly 50 characters: 17 digits, a dash at index 17, then 32 characters that
    /// are digits or lowercase a–f. Uppercase hex letters are rejected.
    /// </summary>
    private static bool IsValidEventId(string eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId) || eventId.Length != 50 || eventId[17] != '-') return false;
        for (int index = 0; index < eventId.Length; index++)
        {
            if (index == 17) continue;
            char item = eventId[index];
            if (index < 17 && !char.IsDigit(item)) return false;
            if (index >= 17 && !char.IsDigit(item) && (item < 'a' || item > 'f')) return false;
        }
        return true;
    }

    /// <summary>
    /// The user ID is escaped as one path segment, so a slash becomes %2F and cannot add segments.
    /// The createdAt descending order makes the single page hold the newest events.
    /// </summary>
    private static string BuildEventsUrl(string userId)
    {
        return "https://firestore.googleapis.com/v1/projects/YOUR_PROJECT_ID/databases/(default)/documents/app_notification_users/" +
            Uri.EscapeDataString(userId ?? "") + "/notification_events?pageSize=" + MaximumRecentEvents.ToString(CultureInfo.InvariantCulture) +
            "&orderBy=createdAt%20desc";
    }

    /// <summary>
    /// No orderBy is sent here, so the page comes back in the server's default order. All ordering
    /// is done later on the client.
    /// </summary>
    private static string BuildAnnotationsUrl(string userId)
    {
        return "https://firestore.googleapis.com/v1/projects/YOUR_PROJECT_ID/databases/(default)/documents/app_notification_users/" +
            Uri.EscapeDataString(userId ?? "") + "/notification_annotations?pageSize=" + MaximumSavedEvents.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses one inline sample document and checks the account index, kind, message and an exact
    /// UTC completedAt down to the millisecond. It also checks the status display mappings, the
    /// memo helper's own self-test, URL escaping and both endpoint suffixes.
    /// </summary>
    internal static bool VerifyForSelfTest()
    {
        string json = "{\"documents\":[{\"name\":\"projects/test/databases/(default)/documents/app_notification_users/user/notification_events/20260801010203004-0123456789abcdef0123456789abcdef\",\"fields\":{\"accountIndex\":{\"integerValue\":\"2\"},\"kind\":{\"stringValue\":\"warning\"},\"title\":{\"stringValue\":\"account 3\"},\"message\":{\"stringValue\":\"hidden item\"},\"sourceDevice\":{\"stringValue\":\"ABC123\"},\"appVersion\":{\"stringValue\":\"1.22\"},\"createdAt\":{\"timestampValue\":\"2026-08-01T01:02:03.004Z\"},\"completedAt\":{\"timestampValue\":\"2026-08-01T01:32:03.004Z\"}}}]}";
        var events = ParseEvents(json, false);
        return events.Count == 1 &&
            events[0].AccountIndex == 2 &&
            events[0].Kind == "warning" &&
            events[0].Message == "hidden item" &&
            events[0].CompletedAtUtc == new DateTime(2026, 8, 1, 1, 32, 3, 4, DateTimeKind.Utc) &&
            NotificationHandlingStatus.ToDisplayText("contacted") == "채팅중" &&
            NotificationHandlingStatus.FromDisplayText("거래 완료") == "completed" &&
            NotificationMemoText.VerifyForSelfTest() &&
            BuildEventsUrl("user/test").Contains("user%2Ftest") &&
            BuildAnnotationsUrl("user/test").Contains("notification_annotations") &&
            ClearEventsUrl.EndsWith("/clearNotificationEvents", StringComparison.Ordinal) &&
            SaveAnnotationUrl.EndsWith("/updateNotificationEventAnnotation", StringComparison.Ordinal);
    }
}

/// <summary>
/// These defaults, with everything enabled and full volume, are what Load returns when no usable
/// settings file exists.
/// </summary>
internal sealed class NotificationUserSettings
{
    public bool SoundEnabled { get; set; } = true;
    public bool PopupEnabled { get; set; } = true;
    public int VoiceVolume { get; set; } = 100;
    public bool PurchaseEnabled { get; set; } = true;
    public bool WarningEnabled { get; set; } = true;
    public bool SuccessEnabled { get; set; } = true;
    public bool GeneralEnabled { get; set; } = true;
}

/// <summary>
/// Stores the settings as JSON in a single file under the local application data folder.
/// </summary>
internal static class NotificationUserSettingsStore
{
    private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

    /// <summary>
    /// Any failure, such as an unreadable file or invalid JSON, falls back to defaults instead of
    /// throwing. A JSON null also yields defaults.
    /// </summary>
    internal static NotificationUserSettings Load()
    {
        try
        {
            if (!File.Exists(GetPath())) return new NotificationUserSettings();
            NotificationUserSettings settings = Serializer.Deserialize<NotificationUserSettings>(
                File.ReadAllText(GetPath(), Encoding.UTF8)) ?? new NotificationUserSettings();
            // The volume is clamped to 0–100 after loading, so a stored 150 reads back as 100 and
            // -3 reads back as 0.
            settings.VoiceVolume = Math.Max(0, Math.Min(100, settings.VoiceVolume));
            return settings;
        }
        catch
        {
            return new NotificationUserSettings();
        }
    }

    /// <summary>
    /// Unlike Load, I/O errors are not caught and reach the caller. A null argument saves the
    /// defaults.
    /// </summary>
    internal static void Save(NotificationUserSettings settings)
    {
        settings = settings ?? new NotificationUserSettings();
        // The volume is clamped on the passed object itself, so the caller's instance is changed
        // too.
        settings.VoiceVolume = Math.Max(0, Math.Min(100, settings.VoiceVolume));
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        // The file is written as UTF-8 without a byte-order mark and replaces any earlier file.
        File.WriteAllText(GetPath(), Serializer.Serialize(settings), new UTF8Encoding(false));
    }

    /// <summary>
    /// Round-trips a settings object through the serializer in memory without touching the disk,
    /// and checks that every property survives.
    /// </summary>
    internal static bool VerifyForSelfTest()
    {
        NotificationUserSettings roundTrip = Serializer.Deserialize<NotificationUserSettings>(Serializer.Serialize(
            new NotificationUserSettings
            {
                SoundEnabled = false,
                PopupEnabled = true,
                VoiceVolume = 73,
                PurchaseEnabled = true,
                WarningEnabled = false,
                SuccessEnabled = true,
                GeneralEnabled = false
            }));
        return roundTrip != null && !roundTrip.SoundEnabled && roundTrip.PopupEnabled &&
            roundTrip.VoiceVolume == 73 && roundTrip.PurchaseEnabled &&
            !roundTrip.WarningEnabled && roundTrip.SuccessEnabled && !roundTrip.GeneralEnabled;
    }

    private static string GetPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalbeRa", "settings.json");
    }
}

/// <summary>
/// Keeps one text file per user holding the last-read event ID. The file is named by a hash of the
/// user ID.
/// </summary>
internal static class NotificationCursorStore
{
    internal static string Load(string userId)
    {
        try
        {
            // 사용자별 이미 읽은 위치를 기억해 재시작 뒤에도 같은 알림을 피한다.
            return File.Exists(GetPath(userId)) ? File.ReadAllText(GetPath(userId), Encoding.UTF8).Trim() : "";
        }
        catch
        {
            // A read failure acts like a missing file, which means nothing has been read yet.
            return "";
        }
    }

    internal static void Save(string userId, string eventId)
    {
        // Blank user or event IDs are ignored, so an existing cursor is never overwritten with an
        // empty value.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(eventId)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath(userId)));
        File.WriteAllText(GetPath(userId), eventId.Trim(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Checks that keys are 64 characters, that different users get different keys and that the
    /// path contains the key. It does no file I/O.
    /// </summary>
    internal static bool VerifyForSelfTest()
    {
        const string firstUserId = "user-a";
        const string secondUserId = "user-b";
        string firstUser = CreateUserKey(firstUserId);
        string secondUser = CreateUserKey(secondUserId);
        return firstUser.Length == 64 && secondUser.Length == 64 && firstUser != secondUser && GetPath(firstUserId).Contains(firstUser);
    }

    /// <summary>
    /// Because the file name is a hex hash, characters in the user ID never reach the file system
    /// path.
    /// </summary>
    private static string GetPath(string userId)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalbeRa", "Cursors", CreateUserKey(userId) + ".txt");
    }

    /// <summary>
    /// Computes SHA-256 over the trimmed UTF-8 user ID and writes the 32 bytes as 64 lowercase hex
    /// characters. A null ID and an empty ID map to the same key, and " a " maps to the same key as
    /// "a".
    /// </summary>
    private static string CreateUserKey(string userId)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes((userId ?? "").Trim()));
            var text = new StringBuilder(bytes.Length * 2);
            foreach (byte item in bytes) text.Append(item.ToString("x2", CultureInfo.InvariantCulture));
            return text.ToString();
        }
    }
}

/// <summary>
/// Holds the account ID and password returned by the server. Clear blanks both fields in place.
/// </summary>
internal sealed class MarketplaceServerCredential
{
    internal void Clear()
    {
        Identifier = "";
        Password = "";
    }

    internal string Identifier = "";
    internal string Password = "";
}

/// <summary>
/// Fetches the stored marketplace login for one notifier account from a server function.
/// </summary>
internal sealed class FirebaseMarketplaceCredentialClient
{
    private const string GetUrl = "https://functions.example/getMarketplaceCredential";
    /// <summary>
    /// MaxJsonLength raises the serializer's size limit to 1 MiB.
    /// </summary>
    private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

    /// <summary>
    /// Validates the session, the account index and a trimmed identifier of 1–32 characters before
    /// any request is sent. It then posts both values and checks that the returned identifier
    /// matches the one requested.
    /// </summary>
    internal async Task<MarketplaceServerCredential> LoadAsync(
        NotificationAuthSession session,
        int accountIndex,
        string expectedIdentifier,
        CancellationToken token)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken))
        {
            throw new NotificationAuthException("서버 로그인 정보를 읽을 알림 프로그램 로그인 세션이 없습니다.", true);
        }
        string identifier = (expectedIdentifier ?? "").Trim();
        if (!NotifierAccountLimits.IsValid(accountIndex) || identifier.Length == 0 || identifier.Length > 32)
        {
            throw new InvalidOperationException("알림에 연결된 아이템매니아 계정 정보가 올바르지 않습니다.");
        }
        var payload = new Dictionary<string, object>
        {
            {"account_index", accountIndex},
            // 서버가 저장된 계정 정보와 이 알림의 계정 ID가 일치하는지 확인할 수 있도록 함께 보낸다.
            {"marketplace_account_id", identifier}
        };
        var headers = new Dictionary<string, string>
        {
            { "Authorization", "Bearer " + session.IdToken }
        };
        NotificationHttpResponse response = await NotificationHttpClient.SendAsync(
            GetUrl, "POST", "application/json; charset=utf-8",
            Serializer.Serialize(payload), headers, token).ConfigureAwait(false);
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            throw new NotificationAuthException("알림 프로그램 로그인 세션이 만료되었거나 서버 로그인 정보 읽기 권한이 없습니다.", true);
        }
        // A 404 means no credential is saved for the account, and a 409 means the saved account
        // does not match the one requested. Both messages tell the user to save the login again in
        // the main program.
        if (response.StatusCode == 404)
        {
            throw new InvalidOperationException("이 계정의 서버 로그인 정보가 없습니다. 메인 프로그램에서 해당 계정의 로그인 정보를 다시 저장해 주세요.");
        }
        if (response.StatusCode == 409)
        {
            throw new InvalidOperationException("알림 계정과 서버 로그인 정보가 일치하지 않습니다. 메인 프로그램에서 해당 계정의 로그인 정보를 다시 저장해 주세요.");
        }
        if (response.StatusCode < 200 || response.StatusCode >= 300)
        {
            throw new InvalidOperationException("서버 로그인 정보를 읽지 못했습니다. (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")");
        }
        Dictionary<string, object> value = FirebaseNotificationAuthClient.DeserializeObject(response.Body);
        var credential = new MarketplaceServerCredential
        {
            Identifier = FirebaseNotificationAuthClient.GetString(value, "marketplace_account_id").Trim(),
            Password = FirebaseNotificationAuthClient.GetString(value, "marketplace_password")
        };
        // The returned identifier is compared without regard to case, so a request for Seller01
        // accepts seller01. A mismatch or an empty password clears the object before the exception
        // is thrown.
        if (!string.Equals(credential.Identifier, identifier, StringComparison.OrdinalIgnoreCase) ||
            credential.Password.Length == 0)
        {
            credential.Clear();
            throw new InvalidOperationException("서버가 올바른 로그인 정보를 반환하지 않았습니다.");
        }
        return credential;
    }

    /// <summary>
    /// Checks only the endpoint suffix and makes no request.
    /// </summary>
    internal static bool VerifyForSelfTest()
    {
        return GetUrl.EndsWith("/getMarketplaceCredential", StringComparison.Ordinal);
    }
}
}

/*
 * Answers the notifier's Firebase calls from the JSON data file, reloading it on every request and
 * saving it after each change.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Servers;

/// Identity toolkit, secure token, Firestore reads and the cloud functions, as the notifier calls them.
internal static class Firebase
{
    internal static Res Handle(Req request)
    {
        JsonObject data = Store.Load();
        JsonObject users = Store.Child(data, "users");
        switch (request.Host)
        {
            case "identitytoolkit.googleapis.com" when request.Method == "POST" && request.Path == "/v1/accounts:signInWithPassword":
                return SignIn(data, users, JsonNode.Parse(request.Body)!.AsObject());
            case "securetoken.googleapis.com" when request.Method == "POST" && request.Path == "/v1/token":
                return Refresh(data, users, Store.Form(request.Body));
            case "firestore.googleapis.com" when request.Method == "GET":
                return Read(request, users);
            case "functions.example" when request.Method == "POST":
                return Call(request, data, users);
        }
        return Error(404, "NOT_FOUND");
    }

    private static Res SignIn(JsonObject data, JsonObject users, JsonObject body)
    {
        foreach ((string uid, JsonNode? node) in users)
        {
            JsonObject user = node!.AsObject();
            if (!string.Equals((string?)user["email"], ((string?)body["email"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ||
                (string?)user["password"] != (string?)body["password"]) continue;
            string idToken = Issue(user, "idTokens"), refreshToken = Issue(user, "refreshTokens");
            Store.Save(data);
            return Store.Json(200, new JsonObject
            {
                ["localId"] = uid, ["email"] = (string?)user["email"], ["idToken"] = idToken,
                ["refreshToken"] = refreshToken, ["expiresIn"] = "3600", ["registered"] = true
            });
        }
        return Error(400, "INVALID_LOGIN_CREDENTIALS");
    }

    private static Res Refresh(JsonObject data, JsonObject users, Dictionary<string, string> form)
    {
        string token = form.GetValueOrDefault("refresh_token") ?? "";
        JsonObject? user = FindUser(users, "refreshTokens", token, out string uid);
        if (user == null || form.GetValueOrDefault("grant_type") != "refresh_token") return Error(400, "INVALID_REFRESH_TOKEN");
        string idToken = Issue(user, "idTokens");
        Store.Save(data);
        return Store.Json(200, new JsonObject
        {
            ["user_id"] = uid, ["id_token"] = idToken, ["refresh_token"] = token,
            ["expires_in"] = "3600", ["token_type"] = "Bearer"
        });
    }

    private static Res Read(Req request, JsonObject users)
    {
        int marker = request.Path.IndexOf("/documents/", StringComparison.Ordinal);
        if (!request.Path.StartsWith("/v1/projects/", StringComparison.Ordinal) || marker < 0) return Error(404, "NOT_FOUND");
        string[] parts = request.Path[(marker + "/documents/".Length)..].Split('/').Select(Uri.UnescapeDataString).ToArray();
        // The licence stand-in refuses every user, whatever the data file holds.
        if (parts[0] == "app_licenses") return Error(404, "NOT_FOUND");
        if (parts.Length != 3 || parts[0] != "app_notification_users" || parts[2] is not ("notification_events" or "notification_annotations"))
            return Error(404, "NOT_FOUND");
        if (Authorize(request, users, parts[1], out JsonObject user) is Res refused) return refused;
        // Only the first page is ever returned, because pageToken is ignored and no nextPageToken
        // is sent, unlike Firestore's list call, which pages on.
        int pageSize = int.TryParse(Store.Form(request.Query).GetValueOrDefault("pageSize"), out int size) && size > 0 ? size : 100;
        bool events = parts[2] == "notification_events";
        var documents = new JsonArray(Store.Child(user, events ? "events" : "annotations")
            .OrderByDescending(item => events ? Store.ParseTime((string?)item.Value?["createdAt"]) : DateTime.MinValue)
            .ThenByDescending(item => item.Key, StringComparer.Ordinal)
            .Take(pageSize)
            .Select(item => (JsonNode)Document(parts[1], parts[2], item.Key, item.Value!.AsObject()))
            .ToArray());
        return Store.Json(200, documents.Count == 0 ? new JsonObject() : new JsonObject { ["documents"] = documents });
    }

    /// Stored fields become Firestore typed values: accountIndex an integer, names ending in At a
    /// timestamp, the rest strings; null fields are left out.
    private static JsonObject Document(string uid, string collection, string id, JsonObject stored)
    {
        var fields = new JsonObject();
        foreach ((string name, JsonNode? value) in stored)
        {
            if (value == null) continue;
            string type = name == "accountIndex" ? "integerValue" : name.EndsWith("At", StringComparison.Ordinal) ? "timestampValue" : "stringValue";
            fields[name] = new JsonObject { [type] = value.ToString() };
        }
        // These documents carry no createTime or updateTime, which Firestore includes in every
        // document it returns.
        return new JsonObject
        {
            ["name"] = "projects/stub-project/databases/(default)/documents/app_notification_users/" + uid + "/" + collection + "/" + id,
            ["fields"] = fields
        };
    }

    private static Res Call(Req request, JsonObject data, JsonObject users)
    {
        if (Authorize(request, users, null, out JsonObject user) is Res refused) return refused;
        JsonObject body = JsonNode.Parse(request.Body.Length == 0 ? "{}" : request.Body)!.AsObject();
        JsonObject events = Store.Child(user, "events"), annotations = Store.Child(user, "annotations");
        switch (request.Path)
        {
            case "/updateNotificationEventAnnotation":
            {
                string id = (string?)body["event_id"] ?? "";
                if (events[id] is not JsonObject source) return Error(404, "NOT_FOUND");
                string status = (string?)body["status"] ?? "unread";
                JsonNode? previous = annotations[id];
                // completedAt is set when the status becomes completed and kept while it stays so.
                string? completedAt = status != "completed" ? null
                    : (string?)previous?["status"] == "completed" && previous?["completedAt"] != null ? (string?)previous["completedAt"] : Store.Now();
                // The event's fields are copied so the annotation reads on its own once the event is gone.
                JsonObject annotation = source.DeepClone().AsObject();
                annotation["memo"] = (string?)body["memo"] ?? "";
                annotation["status"] = status;
                annotation["updatedAt"] = Store.Now();
                annotation["completedAt"] = completedAt;
                annotations[id] = annotation;
                Store.Save(data);
                return Store.Json(200, new JsonObject { ["event_id"] = id, ["status"] = status });
            }
            case "/clearNotificationEvents":
            {
                DateTime cutoff = DateTime.UtcNow.AddMinutes(-(int)(body["minimum_age_minutes"] ?? 0));
                List<string> done = annotations
                    .Where(item => (string?)item.Value?["status"] == "completed" && Store.ParseTime((string?)item.Value?["completedAt"]) <= cutoff)
                    .Select(item => item.Key)
                    .ToList();
                foreach (string id in done)
                {
                    annotations.Remove(id);
                    events.Remove(id);
                }
                Store.Save(data);
                return Store.Json(200, new JsonObject { ["deleted"] = done.Count });
            }
            case "/getMarketplaceCredential":
            {
                string index = ((int?)body["account_index"] ?? -1).ToString();
                if (Store.Child(user, "marketplaceCredentials")[index] is not JsonObject credential) return Error(404, "NOT_FOUND");
                if (!string.Equals((string?)credential["id"], ((string?)body["marketplace_account_id"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return Error(409, "ACCOUNT_MISMATCH");
                return Store.Json(200, new JsonObject
                {
                    ["marketplace_account_id"] = (string?)credential["id"], ["marketplace_password"] = (string?)credential["password"]
                });
            }
            case "/notifierClientHeartbeat":
                user["lastHeartbeatAt"] = Store.Now();
                Store.Save(data);
                return Store.Json(200, new JsonObject { ["ok"] = true });
        }
        return Error(404, "NOT_FOUND");
    }

    /// The Bearer ID token must be one this stand-in issued (else 401) and, where the path names a
    /// user, belong to that user (else 403).
    private static Res? Authorize(Req request, JsonObject users, string? uid, out JsonObject user)
    {
        string header = request.Headers.GetValueOrDefault("Authorization") ?? "";
        string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
        user = FindUser(users, "idTokens", token, out string owner)!;
        if (user == null) return Error(401, "UNAUTHENTICATED");
        return uid != null && uid != owner ? Error(403, "PERMISSION_DENIED") : null;
    }

    private static JsonObject? FindUser(JsonObject users, string list, string token, out string uid)
    {
        foreach ((string key, JsonNode? node) in users)
        {
            if (token.Length == 0 || node is not JsonObject user || !Store.List(user, list).Any(item => (string?)item == token)) continue;
            uid = key;
            return user;
        }
        uid = "";
        return null;
    }

    private static string Issue(JsonObject user, string list)
    {
        // Tokens here are random opaque strings kept in the user's lists and never expire.
        // Firebase ID tokens, by contrast, are signed JWTs valid for an hour.
        string token = "stub-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        Store.List(user, list).Add(token);
        return token;
    }

    private static Res Error(int code, string message) =>
        Store.Json(code, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = message } });
}

using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

/// The JSON data file: read afresh for every request and written after each change, so a test
/// may add events while the stand-in runs.
internal static class Store
{
    internal static readonly object Gate = new();
    internal static string FilePath = "";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// A file caught half-written by another writer fails to parse and is read again.
    internal static JsonObject Load()
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject();
            }
            catch (Exception) when (attempt < 50)
            {
                Thread.Sleep(20);
            }
        }
    }

    /// Written to a temporary file and renamed over the data file, so a reader never sees half a file.
    internal static void Save(JsonObject data)
    {
        string temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, data.ToJsonString(Options));
        File.Move(temporary, FilePath, true);
    }

    /// The named object of a parent, created when missing.
    internal static JsonObject Child(JsonObject parent, string name)
    {
        if (parent[name] is JsonObject child) return child;
        parent[name] = child = new JsonObject();
        return child;
    }

    internal static JsonArray List(JsonObject parent, string name)
    {
        if (parent[name] is JsonArray list) return list;
        parent[name] = list = new JsonArray();
        return list;
    }

    internal static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    internal static DateTime ParseTime(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed) ? parsed : DateTime.MinValue;

    internal static Res Json(int status, JsonNode body) => new(status, "application/json; charset=UTF-8", body.ToJsonString(Options));

    /// Parses a query string or a form body.
    internal static Dictionary<string, string> Form(string text) => text.Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .GroupBy(pair => Unescape(pair[0]))
        .ToDictionary(group => group.Key, group => Unescape(group.First().ElementAtOrDefault(1) ?? ""));

    private static string Unescape(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
}

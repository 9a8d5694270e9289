/*
 * Keeps a per-PC file under LocalApplicationData\GalbeRa that maps each notifier account index to
 * an ID string, one "index|Base64(UTF-8 ID)" line per entry. Save reads the whole file through
 * LoadAll with read errors raised, adds or replaces one entry, and rewrites all entries sorted by
 * index. Both methods hold SyncRoot, so within this process a load never interleaves with a
 * rewrite. Base64 keeps '|' or line breaks inside an ID from breaking the line format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GalbeRa
{
    /// <summary>알림 계정(0~99)과 매니아 ID의 매핑만 이 PC에 저장합니다. 비밀번호는 저장하지 않습니다.</summary>
    internal static class ItemManiaAccountMappingStore
    {
        /// <summary>
        /// Shared by LoadAll and Save; C# locks are reentrant, so Save can call LoadAll while it
        /// already holds this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        private static string FilePath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Recomputed on every access from the current user's local application data
                // folder.
                return Path.Combine(root, "GalbeRa", "itemmania-account-mappings.txt");
            }
        }

        /// <summary>
        /// Lines that are unreadable, out of range or carry an empty or over-32-character ID are
        /// skipped. A failed read yields an empty dictionary, so callers always get one, unless
        /// throwOnReadError is set: Save sets it, so it never rewrites the file from a failed read.
        /// </summary>
        internal static Dictionary<int, string> LoadAll(bool throwOnReadError = false)
        {
            lock (SyncRoot)
            {
                var result = new Dictionary<int, string>();
                try
                {
                    if (!File.Exists(FilePath)) return result;
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        // A count of 2 splits only at the first '|'; Base64 text never contains
                        // '|', so a well-formed line always gives exactly two parts.
                        string[] parts = line.Split(new[] { '|' }, 2);
                        int index;
                        // NumberStyles.None rejects signs and surrounding spaces, so "-1" or " 5"
                        // is skipped rather than parsed.
                        if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out index) || !NotifierAccountLimits.IsValid(index)) continue;
                        string identifier;
                        try
                        {
                            identifier = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])).Trim();
                        }
                        catch (FormatException)
                        {
                            continue;
                        }
                        // If the same index appears on several lines, the last valid one wins
                        // because the indexer overwrites.
                        if (identifier.Length > 0 && identifier.Length <= 32) result[index] = identifier;
                    }
                }
                catch (Exception) when (!throwOnReadError) { }
                return result;
            }
        }

        internal static void Save(int accountIndex, string identifier)
        {
            // Line breaks are removed anywhere, not only at the ends, then the result is trimmed;
            // for example " ab\r\ncd " becomes "abcd".
            string normalized = (identifier ?? "").Replace("\r", "").Replace("\n", "").Trim();
            // Invalid input returns silently without touching the file or raising an error.
            if (!NotifierAccountLimits.IsValid(accountIndex) || normalized.Length == 0 || normalized.Length > 32) return;

            lock (SyncRoot)
            {
                Dictionary<int, string> mappings = LoadAll(true);
                string current;
                // An unchanged ID (ordinal comparison) leaves the file untouched.
                if (mappings.TryGetValue(accountIndex, out current) && string.Equals(current, normalized, StringComparison.Ordinal)) return;

                mappings[accountIndex] = normalized;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The whole file is rewritten from the merged dictionary, ordered by index;
                // UTF8Encoding(false) writes no byte order mark.
                File.WriteAllLines(FilePath, mappings
                    .OrderBy(item => item.Key)
                    .Select(item => item.Key.ToString(CultureInfo.InvariantCulture) + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Value))), new UTF8Encoding(false));
            }
        }
    }
}

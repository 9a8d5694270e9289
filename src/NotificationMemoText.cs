/*
 * Canonicalizes memo text. NFKC folds full-width and compatibility characters, zero-width
 * characters and the BOM are dropped, line breaks become CRLF, and outer whitespace is trimmed.
 */
using System;
using System.Drawing.Drawing2D;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GalbeRa
{
    internal static class NotificationMemoText
    {
        internal static string Normalize(string value)
        {
            string text = (value ?? "").Normalize(NormalizationForm.FormKC)
                .Replace("\u200B", "").Replace("\u200C", "").Replace("\u200D", "")
                .Replace("\uFEFF", "")
                .Replace("\r\n", "\n").Replace('\r', '\n');
            // Every break is first reduced to LF, so this replace cannot turn an existing CRLF
            // into CR CR LF.
            return text.Replace("\n", "\r\n").Trim();
        }

        internal static bool VerifyForSelfTest()
        {
            return Normalize(" １０시부터\u3000펫작\u200B ") == "10시부터 펫작"
                && Normalize("저녁 10시 시작") == "저녁 10시 시작"
                && Normalize("첫 줄\n둘째 줄") == "첫 줄\r\n둘째 줄";
        }
    }
}

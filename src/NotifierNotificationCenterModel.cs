/*
 * Holds one product notification and its three-state handling status. HasChatTarget and
 * CanOpenChat decide from the event's fields whether a trade chat can be opened.
 * NotificationHandlingStatus maps stored status strings to and from their display labels.
 */
using System;
using System.Linq;

namespace GalbeRa
{
    internal sealed class ProductNotificationEvent
    {
        internal string EventId = "";
        internal int AccountIndex = -1;
        internal string Kind = "information";
        internal string Title = "obrimex 자동재등록";
        internal string Message = "";
        internal string SourceDevice = "";
        internal string AppVersion = "";
        internal DateTime CreatedAtUtc;
        internal DateTime UpdatedAtUtc;
        internal DateTime CompletedAtUtc;
        internal bool IsSavedAnnotation;
        internal string MarketplaceAccountId = "";
        internal string TradeId = "";
        internal string ChatChannelNo = "";
        internal string ChatType = "";
        internal string Memo = "";
        internal string HandlingStatus = "unread";

        /// <summary>
        /// Requires an account index accepted by NotifierAccountLimits.IsValid, a TradeId of 6 to
        /// 24 digits, and a ChatType of "sell" or "buy" in any case. A TradeId of "12345" fails
        /// because it is too short.
        /// </summary>
        internal bool HasChatTarget
        {
            get
            {
                return AccountIndex >= 0 && NotifierAccountLimits.IsValid(AccountIndex)
                    && IsDigits(TradeId, 6, 24)
                    && (string.Equals(ChatType, "sell",
                            StringComparison.OrdinalIgnoreCase)
                        || string.Equals(ChatType, "buy",
                            StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Completed trades keep their chat target but can no longer open it.
        /// </summary>
        internal bool CanOpenChat
        {
            get
            {
                return HasChatTarget && NotificationHandlingStatus.Normalize(HandlingStatus)
                    != NotificationHandlingStatus.Completed;
            }
        }

        private static bool IsDigits(string value, int minimumLength, int maximumLength)
        {
            string text = value ?? "";
            return text.Length >= minimumLength && text.Length <= maximumLength
                && text.All(char.IsDigit);
        }
    }

    internal static class NotificationHandlingStatus
    {
        internal const string Unread = "unread";
        internal const string Contacted = "contacted";
        internal const string Completed = "completed";

        /// <summary>
        /// Any value other than contacted or completed, after trimming and lower-casing, becomes
        /// unread; this includes null and typos. For example, " Completed " normalizes to
        /// "completed".
        /// </summary>
        internal static string Normalize(string status)
        {
            string value = (status ?? "").Trim().ToLowerInvariant();
            return value == Contacted || value == Completed ? value : Unread;
        }

        internal static string ToDisplayText(string status)
        {
            switch (Normalize(status))
            {
                case Contacted: return "채팅중";
                case Completed: return "거래 완료";
                default: return "미확인";
            }
        }

        /// <summary>
        /// Matches the exact labels from ToDisplayText, so the two methods round-trip; any other
        /// label falls back to unread.
        /// </summary>
        internal static string FromDisplayText(string displayText)
        {
            if (string.Equals(displayText, "채팅중", StringComparison.Ordinal))
                return Contacted;
            if (string.Equals(displayText, "거래 완료", StringComparison.Ordinal))
                return Completed;
            return Unread;
        }
    }
}

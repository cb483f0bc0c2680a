/*
 * Fills a UI container with the chronicle: a header, then either a disabled or loading notice, or
 * a row for the ongoing reign followed by one row per finished reign from ChronicleClient. Each
 * row is three lines of rich text built from localized strings. Dates appear in local time and
 * lengths in compact days, hours and minutes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReignOfKings
{
    internal static class ChronicleView
    {
        private const float RowHeight = 78f;

        internal static void Build(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_chronicle_header"));
            if (!ChronicleRules.Enabled)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_chronicle_disabled"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }
            if (!ChronicleClient.HasData)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_treasury_loading"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }
            // The ongoing reign is shown only when a king is known and the server sent a positive
            // start time. Its length is measured against the current clock, so it grows each time
            // the view is rebuilt.
            if (KingClient.HasKing && ChronicleClient.KingStartTicks > 0)
            {
                string title = KingTitle(KingClient.KingName, (KingClient.KingGuildId != 0) ? KingClient.KingGuildName : "")
                    + "  <color=#9fdf9f>" + RoKUi.L("$rok_chronicle_reigning") + "</color>";
                string dates = DateText(ChronicleClient.KingStartTicks) + " · " + RoKUi.L("$rok_chronicle_day", ChronicleClient.KingStartDay.ToString());
                string line = RoKUi.L("$rok_chronicle_duration", Duration(RoKTime.Now - ChronicleClient.KingStartTicks));
                AddEntry(content, title, dates, line);
            }
            // The empty notice can follow the ongoing-reign row, since that row does not come from
            // Entries.
            if (ChronicleClient.Entries.Count == 0)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_chronicle_empty"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }
            foreach (ChronicleEntry entry in ChronicleClient.Entries)
            {
                string dates = DateText(entry.StartTicks) + " → " + DateText(entry.EndTicks) + " · "
                    + RoKUi.L("$rok_chronicle_days", entry.StartDay.ToString(), entry.EndDay.ToString());
                string line = RoKUi.L("$rok_chronicle_duration", Duration(entry.EndTicks - entry.StartTicks)) + " · " + ReasonText(entry);
                AddEntry(content, KingTitle(entry.King, entry.Guild), dates, line);
            }
        }

        private static void AddEntry(RectTransform content, string title, string dates, string line)
        {
            RectTransform row = RoKUi.AddRow(content, RowHeight);
            string text = title + "\n<size=15><color=#cfc6b0>" + dates + "</color></size>\n<size=15>" + line + "</size>";
            TMP_Text tmp = RoKUi.AddText(row, text, 18f, RoKUi.TextWhite, TextAlignmentOptions.Left, RowHeight);
            // A flexible width lets the text take the whole row width.
            tmp.GetComponent<LayoutElement>().flexibleWidth = 1f;
        }

        private static string KingTitle(string king, string guild)
        {
            // An empty guild gives just the king's name; the caller above passes empty text when
            // the guild id is 0.
            return (guild.Length > 0) ? (king + "  " + RoKMessages.Muted(guild)) : king;
        }

        private static string ReasonText(ChronicleEntry entry)
        {
            // The localization key is built from the stored reason. When By is set, the _by
            // variant receives the name, so reason R with By set uses $rok_chronicle_R_by.
            string key = "$rok_chronicle_" + entry.Reason;
            return (entry.By.Length > 0) ? RoKUi.L(key + "_by", entry.By) : RoKUi.L(key);
        }

        private static string DateText(long ticks)
        {
            // Zero or negative ticks mean no time was recorded and show a question mark. Other
            // values are read as UTC and shown in the local zone with the short date and time
            // pattern.
            if (ticks <= 0)
                return "?";
            return new DateTime(ticks, DateTimeKind.Utc).ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        }

        private static string Duration(long ticks)
        {
            // Negative spans count as zero. For example, 36 hours gives 1d 12h, 90 minutes gives
            // 1h 30min, and anything under a minute still shows 1min.
            TimeSpan span = TimeSpan.FromTicks(Math.Max(0L, ticks));
            if (span.TotalDays >= 1.0)
                return ((int)span.TotalDays) + "d " + span.Hours + "h";
            if (span.TotalHours >= 1.0)
                return ((int)span.TotalHours) + "h " + span.Minutes + "min";
            return Math.Max(1, span.Minutes) + "min";
        }
    }
}

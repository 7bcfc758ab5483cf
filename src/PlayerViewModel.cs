/*
 * Presents one ranking row for binding, turning rank, level, reborn count and online state into
 * badge text, labels and color strings. Ranks 1 to 3 each get their own styling, and every other
 * rank shares one look. A static helper adds a prefix to a player name based on the reborn count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalviBex
{
    public class PlayerViewModel
    {
        public int Rank { get; set; }
        public string Name { get; set; }
        public string ClassName { get; set; }
        public int Level { get; set; }
        public int Reborn { get; set; }
        public bool IsOnline { get; set; }

        public string RankBadge
        {
            get
            {
                return Rank switch
                {
                    1 => "👑 #1",
                    2 => "⚡ #2",
                    3 => "💠 #3",
                    _ => $"#{Rank}"
                };
            }
        }

        /// <summary>
        /// A level of zero or below shows placeholder dashes instead of a number.
        /// </summary>
        public string LevelText => Level > 0 ? $"Lv. {Level}" : "Lv. --";
        /// <summary>
        /// Negative reborn counts also display as "Reborn 0".
        /// </summary>
        public string RebornText => Reborn > 0 ? $"Reborn {Reborn}" : "Reborn 0";
        public string OnlineDot => "●";
        public string OnlineDotColor => IsOnline ? "#00F5D4" : "#F43F5E";

        public string BgColor
        {
            get
            {
                // These eight-digit values put the alpha byte first, so the backgrounds are partly
                // transparent.
                return Rank switch
                {
                    1 => "#2806B6D4",
                    2 => "#228B5CF6",
                    3 => "#20EC4899",
                    _ => "#1A0F172A"
                };
            }
        }

        public string BorderColor
        {
            get
            {
                return Rank switch
                {
                    1 => "#00F0FF",
                    2 => "#A855F7",
                    3 => "#EC4899",
                    _ => "#2238BDF8"
                };
            }
        }

        public string RankTextColor
        {
            get
            {
                return Rank switch
                {
                    1 => "#00F0FF",
                    2 => "#C084FC",
                    3 => "#F472B6",
                    _ => "#94A3B8"
                };
            }
        }

        /// <summary>
        /// Covers reborn counts 1 to 10; any other positive count gets a generated &lt;RBn&gt; tag
        /// in FormatTaggedName.
        /// </summary>
        static readonly Dictionary<int, string> RebornTags = new Dictionary<int, string>
{
    { 1, "<S>" },
    { 2, "<C>" },
    { 3, "<Sr>" },
    { 4, "<L>" },
    { 5, "<Cp>" },
    { 6, "<M>" },
    { 7, "<Co>" },
    { 8, "<G>" },
    { 9, "<A>" },
    { 10, "<Ma>" }
};

        /// <summary>
        /// Example: (" Bob ", 2) is trimmed and returns "&lt;C&gt;Bob"; ("Bob", 12) returns
        /// "&lt;RB12&gt;Bob"; ("&lt;C&gt;Bob", 3) comes back unchanged; reborn 0 or below returns
        /// just the trimmed name; null or blank input returns "".
        /// </summary>
        public static string FormatTaggedName(string rawName, int reborn)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return "";
            rawName = rawName.Trim();

            // Prevent double-prefixing if the name already begins with a tag like <xx>
            if (rawName.StartsWith("<") && rawName.Contains(">")) return rawName;

            if (reborn > 0)
            {
                string prefix = RebornTags.TryGetValue(reborn, out string? tag) ? tag : $"<RB{reborn}>";
                return prefix + rawName;
            }

            return rawName;
        }
    }
}

/*
 * xUnit theories pin how the player and notice view models format their display text and colours.
 * Each InlineData row is one input paired with the exact string the view model must return.
 */
using Xunit;

namespace JalviBex.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// These rows expect whitespace to be trimmed, a blank name to give an empty string, reborn
        /// 0 to add no tag, and an existing tag to be kept without adding another.
        /// </summary>
        [Theory]
        [InlineData("  ", 3, "")]
        [InlineData(" Valkyrie ", 10, "<Ma>Valkyrie")]
        [InlineData("Warlord", 11, "<RB11>Warlord")]
        [InlineData(" <Cp>AlphaKing ", 3, "<Cp>AlphaKing")]
        [InlineData(" Asura ", 0, "Asura")]
        public void FormatTaggedName_TagsByReborn(string rawName, int reborn, string expected)
        {
            Assert.Equal(expected, PlayerViewModel.FormatTaggedName(rawName, reborn));
        }

        /// <summary>
        /// Rank 4 gets no badge, and level 0 shows "--" instead of a number.
        /// </summary>
        [Theory]
        [InlineData(1, 99, "👑 #1", "Lv. 99")]
        [InlineData(3, 98, "💠 #3", "Lv. 98")]
        [InlineData(4, 0, "#4", "Lv. --")]
        public void RankAndLevel_Display(int rank, int level, string badge, string levelText)
        {
            var player = new PlayerViewModel { Rank = rank, Level = level };
            Assert.Equal(badge, player.RankBadge);
            Assert.Equal(levelText, player.LevelText);
        }

        /// <summary>
        /// Lower-case "event" maps to a different colour than "EVENT", so matching must be
        /// exact-case.
        /// </summary>
        [Theory]
        [InlineData("EVENT", "#8B5CF6")]
        [InlineData("NOTICE", "#EC4899")]
        [InlineData("event", "#0891B2")]
        public void CategoryBg_IsCaseSensitive(string category, string colour)
        {
            Assert.Equal(colour, new NoticeItemViewModel { Category = category }.CategoryBg);
        }
    }
}

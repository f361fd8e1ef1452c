/*
 * Checks Squire's rules for the active mark, for rows without a mana time, for the total and for
 * the title. Each test runs on a fresh Game with its spell table: families 1 to 3, where spell 4
 * is a debuff.
 */
using System;
using System.Linq;

using Decal.Adapter.Wrappers;
using Xunit;

namespace Squire.Tests
{
    public class RuleTests : IDisposable
    {
        private readonly Game game = new Game();

        public void Dispose()
        {
            this.game.Dispose();
        }

        [Fact]
        public void ActiveMarkNeedsEachSpellMatchedOnTheItemOrAsAPermanentEnchantment()
        {
            // Per the assertions, a spell counts as covered when a harder active spell of its
            // family is on the item, when a permanent enchantment matches it, when it is a debuff,
            // or when AssociatedSpell is set. Spell 1's enchantment lasts only 3600, so it does
            // not cover.
            this.game.Core.CharacterFilter.Enchantments.Add(new EnchantmentWrapper { SpellId = 3, TimeRemaining = -1 });
            this.game.Core.CharacterFilter.Enchantments.Add(new EnchantmentWrapper { SpellId = 1, TimeRemaining = 3600 });
            this.game.Item("Stronger on item", 1, 100, 100, -0.0625, 2).ActiveSpells.Add(1);
            this.game.Item("Weaker on item", 1, 100, 100, -0.0625, 1).ActiveSpells.Add(2);
            this.game.Item("On character", 1, 100, 100, -0.0625, 3);
            this.game.Item("Timed enchantment", 1, 100, 100, -0.0625, 1);
            this.game.Item("Debuff", 1, 100, 100, -0.0625, 4);
            this.game.Item("Associated", 1, 100, 100, -0.0625, 1).Longs[LongValueKey.AssociatedSpell] = 1;
            this.game.Login();

            Func<string, string> mark = name => this.game.Row(name)[2];
            Assert.Equal("100667897", mark("Stronger on item"));
            Assert.Equal("100667896", mark("Weaker on item"));
            Assert.Equal("100667897", mark("On character"));
            Assert.Equal("100667896", mark("Timed enchantment"));
            Assert.Equal("100667897", mark("Debuff"));
            Assert.Equal("100667897", mark("Associated"));
        }

        [Fact]
        public void RowsWithoutManaShowDashesSortLastAndStayOutOfTheTotal()
        {
            // No rate and Unidentified show dashes and sort after the timed rows. The total 1350
            // is Robe's 900 plus Ring's 450.
            this.game.Item("No rate", 1, 10, 500, 0);
            this.game.Item("Unidentified", 1, 10, 500, -0.25).HasIdData = false;
            this.game.Item("Robe", 2, 300, 1200, -0.125);
            this.game.Item("Ring", 4, 50, 500, -0.25);
            this.game.Login();

            Assert.Equal(new[] { "Ring", "Robe" }, this.game.Names.Take(2));
            Assert.Equal(new[] { "-", "-" }, this.game.Row("No rate").Skip(3).Take(2));
            Assert.Equal("Total mana required to fill kit: 1350", this.game.Label("lblTotal"));
        }

        [Fact]
        public void OneRowPadsTheMinutesAndLeavesThePlainTitle()
        {
            // 393 mana at rate -0.125 is expected as 1h05m, with the minutes padded to two digits.
            // With a single row the title has no bracketed time.
            this.game.Item("Robe", 2, 393, 1200, -0.125);
            this.game.Login();

            Assert.Equal("1h05m", this.game.Row("Robe")[4]);
            Assert.Equal("Squire", this.game.Plugin.DefaultView.Title);
        }
    }
}

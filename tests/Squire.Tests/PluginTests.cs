using System;
using System.Collections.Generic;
using System.Linq;

using Decal.Adapter.Wrappers;
using Xunit;

namespace Squire.Tests
{
    public class PluginTests : IDisposable
    {
        private const string ManaStoneLine = "The Mana Stone gives 100 points of mana to the following items: ";

        private readonly Game game = new Game();

        /// <summary>
        /// The live list of ids the plug-in asked to identify. Tests clear it so they see only
        /// later requests.
        /// </summary>
        private List<int> Requests
        {
            get { return this.game.Core.Host.Actions.Requests; }
        }

        public void Dispose()
        {
            this.game.Dispose();
        }

        [Fact]
        public void LoadOpensTheViewAndShowsTheVersion()
        {
            // Load alone, with no login and no message pumping, must already give the title and
            // the four-part assembly version.
            this.game.Core.Load(this.game.Plugin);

            Assert.Equal("Squire", this.game.Plugin.DefaultView.Title);
            Assert.Equal("Version " + typeof(Squire).Assembly.GetName().Version.ToString(4), this.game.Label("lblVersion"));
        }

        [Fact]
        public void KitWindowListsTheEquippedItemsSoonestFirst()
        {
            // Worked case: Robe needs 1200 − 300 = 900 and Gauntlets 1000 − 900 = 100, which gives
            // the total of 1000. The unidentified Ring shows dashes, stays out of the total and
            // sorts last, and the Wand with 0 slots gets no row.
            this.game.Core.CharacterFilter.Enchantments.Add(new EnchantmentWrapper { SpellId = 3, TimeRemaining = -1 });
            WorldObject gauntlets = this.game.Item("Gauntlets", 1, 900, 1000, -0.0625, 1, 3);
            gauntlets.ActiveSpells.Add(1);
            this.game.Item("Robe", 2, 300, 1200, -0.125, 1);
            WorldObject ring = this.game.Item("Ring", 4, 50, 500, -0.25);
            ring.HasIdData = false;
            this.game.Item("Wand", 0, 100, 100, -0.5);
            this.game.Login();

            Assert.Equal(new[] { "Robe", "Gauntlets", "Ring" }, this.game.Names);
            // Robe's 0h50m is the soonest time, so Robe leads the list and its time appears in the
            // title.
            Assert.Equal(new[] { "100663303", "Robe", "100667896", "300 / 1200", "0h50m" }, this.game.Row("Robe").Take(5));
            Assert.Equal(new[] { "100663303", "Gauntlets", "100667897", "900 / 1000", "4h59m" }, this.game.Row("Gauntlets").Take(5));
            Assert.Equal(new[] { "100663303", "Ring", "", "-", "-" }, this.game.Row("Ring").Take(5));
            Assert.Contains(ring.Id, this.Requests);
            Assert.Equal("Squire [0h50m]", this.game.Plugin.DefaultView.Title);
            Assert.Equal("Total mana required to fill kit: 1000", this.game.Label("lblTotal"));

            // No event is raised here, yet after one tick the gauntlets' row is gone, so the list
            // follows the objects on the timer.
            gauntlets.Longs[LongValueKey.EquippedSlots] = 0;
            Game.Pump();
            Assert.Equal(new[] { "Robe", "Ring" }, this.game.Names);
        }

        [Fact]
        public void StorageChangeRequestsIdAndTheReplyStartsTheCountdown()
        {
            WorldObject ring = this.game.Item("Ring", 4, 50, 500, -0.25);
            ring.HasIdData = false;
            WorldObject wand = this.game.Item("Wand", 0, 100, 100, -0.5);
            this.game.Login();
            this.Requests.Clear();

            // A StorageChange on an identified item requests nothing. On the unidentified ring it
            // requests exactly once.
            this.game.Core.WorldFilter.RaiseChangeObject(wand, WorldChangeType.StorageChange);
            Assert.Empty(this.Requests);
            this.game.Core.WorldFilter.RaiseChangeObject(ring, WorldChangeType.StorageChange);
            Assert.Equal(new[] { ring.Id }, this.Requests);

            // The test plays the server's reply itself: it sets the id data and raises
            // IdentReceived, and then a tick fills in 50 / 500 and 0h04m.
            ring.HasIdData = true;
            this.game.Core.WorldFilter.RaiseChangeObject(ring, WorldChangeType.IdentReceived);
            Game.Pump();
            Assert.Equal(new[] { "50 / 500", "0h04m" }, this.game.Row("Ring").Skip(3).Take(2));
        }

        [Fact]
        public void ManaStoneLineRequestsIdOfTheEquippedItemsItNames()
        {
            WorldObject gauntlets = this.game.Item("Gauntlets", 1, 900, 1000, -0.0625);
            this.game.Item("Robe", 2, 300, 1200, -0.125);
            this.game.Item("Wand", 0, 100, 100, -0.5);
            this.game.Login();

            // Only the Mana Stone line counts, and only the worn items it names are requested.
            // Wand has 0 slots, so only Gauntlets is requested.
            this.game.Core.RaiseChatBoxMessage("You say, \"Mana: Gauntlets\"");
            Assert.Empty(this.Requests);
            this.game.Core.RaiseChatBoxMessage(ManaStoneLine + "Gauntlets, Wand");
            Assert.Equal(new[] { gauntlets.Id }, this.Requests);
        }

        [Fact]
        public void AfterUnloadNoEventChangesTheWindow()
        {
            WorldObject gauntlets = this.game.Item("Gauntlets", 1, 900, 1000, -0.0625);
            WorldObject robe = this.game.Item("Robe", 2, 300, 1200, -0.125);
            this.game.Login();
            // After Unload, no login, chat or storage event may change the rows or send a request,
            // so the gauntlets keep their row.
            this.game.Core.Unload(this.game.Plugin);

            gauntlets.Longs[LongValueKey.EquippedSlots] = 0;
            this.game.Core.CharacterFilter.RaiseLoginComplete();
            this.game.Core.RaiseChatBoxMessage(ManaStoneLine + "Robe");
            this.game.Core.WorldFilter.RaiseChangeObject(robe, WorldChangeType.StorageChange);
            Game.Pump();
            Assert.Equal(new[] { "Robe", "Gauntlets" }, this.game.Names);
            Assert.Empty(this.Requests);
        }
    }
}

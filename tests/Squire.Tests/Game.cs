// Plays the game's part for the tests: a character's kit, Squire loaded through the Decal stand-in, the message loop.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Filters;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Squire.Tests
{
    internal sealed class Game : IDisposable
    {
        public readonly CoreManager Core = new CoreManager();
        public readonly Squire Plugin = new Squire();

        public Game()
        {
            SpellTable spells = this.Core.Filter<FileService>().SpellTable;
            // Spells 1 and 2 share family 1, with 1 the harder. Spell 3 is alone in family 2, and
            // spell 4, the debuff, is alone in family 3.
            spells.Add(new Spell { Id = 1, Family = 1, Difficulty = 300 });
            spells.Add(new Spell { Id = 2, Family = 1, Difficulty = 250 });
            spells.Add(new Spell { Id = 3, Family = 2, Difficulty = 300 });
            spells.Add(new Spell { Id = 4, Family = 3, Difficulty = 300, IsDebuff = true });
        }

        public ListWrapper List
        {
            get { return (ListWrapper)this.Plugin.DefaultView.Controls["lstKit"]; }
        }

        public string[] Names
        {
            // Column 1 of a row holds the item's name.
            get { return Enumerable.Range(0, this.List.RowCount).Select(r => (string)this.List[r][1][0]).ToArray(); }
        }

        public string Label(string name)
        {
            return ((StaticWrapper)this.Plugin.DefaultView.Controls[name]).Text;
        }

        /// <summary>
        /// The named item's row: each column's data, else its icon, as text
        /// </summary>
        public string[] Row(string name)
        {
            ListRow row = this.List[Array.IndexOf(this.Names, name)];
            return Enumerable.Range(0, 7).Select(c => Convert.ToString(row[c][0] ?? row[c][1])).ToArray();
        }

        /// <summary>
        /// An identified item in the inventory; a rate of 0 leaves out ManaRateOfChange
        /// </summary>
        public WorldObject Item(string name, int slots, int mana, int maximum, double rate, params int[] spells)
        {
            // Ids run 100, 101 and so on in the order items are added, so they stay distinct while
            // nothing is removed.
            WorldObject item = new WorldObject { Id = 100 + this.Core.WorldFilter.Inventory.Count, Name = name, Icon = 7, HasIdData = true };
            item.Longs[LongValueKey.EquippedSlots] = slots;
            item.Longs[LongValueKey.CurrentMana] = mana;
            item.Longs[LongValueKey.MaximumMana] = maximum;
            if (rate != 0)
            {
                item.Doubles[DoubleValueKey.ManaRateOfChange] = rate;
            }
            item.Spells.AddRange(spells);
            this.Core.WorldFilter.Inventory.Add(item);
            return item;
        }

        /// <summary>
        /// Loads Squire, creates the inventory's objects as the game does at login, logs in and lets the timer tick
        /// </summary>
        public void Login()
        {
            // Objects are created after Load, so Startup has run first, and before LoginComplete,
            // as at the game's login.
            this.Core.Load(this.Plugin);
            foreach (WorldObject item in this.Core.WorldFilter.Inventory)
            {
                this.Core.WorldFilter.RaiseChangeObject(item, WorldChangeType.ObjectCreate);
            }
            this.Core.CharacterFilter.RaiseLoginComplete();
            Pump();
        }

        /// <summary>
        /// Runs the message loop past Squire's next tick
        /// </summary>
        public static void Pump()
        {
            // 1200 ms covers one whole second of Squire's timer plus slack for a late tick.
            DateTime end = DateTime.Now.AddMilliseconds(1200);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            this.Core.Unload(this.Plugin);
        }
    }
}

// Plays Decal's and the game's part for Squire: builds a character's kit, loads the plug-in, raises the game's
// events while the Windows Forms message loop runs, and prints the plug-in's window once a second.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Filters;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The manager owns the filters, the host and the one FileService that Load later
            // shares with the plug-in.
            CoreManager core = new CoreManager();
            SpellTable spells = core.Filter<FileService>().SpellTable;
            spells.Add(new Spell { Id = 1, Family = 1, Difficulty = 300 });          // Strength Self VI
            spells.Add(new Spell { Id = 2, Family = 2, Difficulty = 250 });          // Focus Self V
            spells.Add(new Spell { Id = 3, Family = 2, Difficulty = 300 });          // Focus Self VI
            spells.Add(new Spell { Id = 4, Family = 3, Difficulty = 300 });          // Armor Self VI
            spells.Add(new Spell { Id = 5, Family = 4, Difficulty = 300, IsDebuff = true }); // Vulnerability VI
            // TimeRemaining -1 keeps spell 3 on the character with no end. It shares family 2 with
            // the gauntlets' spell 2 and has the higher difficulty, 300 against 250.
            core.CharacterFilter.Enchantments.Add(new EnchantmentWrapper { SpellId = 3, TimeRemaining = -1 });

            // Strength is active on the gauntlets, Focus V is outdone by the character's Focus VI: active
            WorldObject gauntlets = Item(1001, "Gauntlets of Might", 1, 900, 1000, -0.0625, true);
            // Spell 1 is both listed and active on the gauntlets. Spell 2 is only listed and
            // relies on the enchantment added above.
            gauntlets.Spells.AddRange(new[] { 1, 2 });
            gauntlets.ActiveSpells.Add(1);
            // Armor is active nowhere: inactive; the debuff is not counted
            WorldObject robe = Item(1002, "Robe of Wards", 2, 300, 1200, -0.125, true);
            robe.Spells.AddRange(new[] { 4, 5 });
            // Not identified yet: Squire asks for it
            WorldObject ring = Item(1003, "Ring of Haste", 4, 50, 500, -0.25, false);
            ring.Spells.Add(1);
            ring.ActiveSpells.Add(1);
            // With EquippedSlots 0 the wand gets no row in the kit list, as the tests expect of a
            // Wand with 0 slots.
            WorldObject wand = Item(1004, "Spare Wand", 0, 100, 100, -0.5, true);
            core.WorldFilter.Inventory.AddRange(new[] { gauntlets, robe, ring, wand });

            Squire.Squire squire = new Squire.Squire();
            // Load sets the plug-in's Core, Host and controls and then calls Startup, so it must
            // come before every event raised below.
            core.Load(squire);
            foreach (WorldObject item in core.WorldFilter.Inventory)
            {
                core.WorldFilter.RaiseChangeObject(item, WorldChangeType.ObjectCreate);
            }
            core.CharacterFilter.RaiseLoginComplete();

            DateTime start = DateTime.Now;
            for (int second = 1; second <= 5; second++)
            {
                // Each pass runs until start + second × 1000 + 500 ms, so the five prints land
                // near 1.5 s, 2.5 s and so on up to 5.5 s.
                while (DateTime.Now < start.AddMilliseconds(second * 1000 + 500))
                {
                    // DoEvents handles the pending window messages, Windows Forms timer ticks
                    // among them, because nothing here calls Application.Run.
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // Answers each identify request made since the last pass by setting the item's id
                // data and raising IdentReceived. First throws if an id is not in the inventory.
                foreach (int id in core.Host.Actions.Requests)
                {
                    WorldObject item = core.WorldFilter.Inventory.First(i => i.Id == id);
                    Console.WriteLine("game: identify " + item.Name);
                    item.HasIdData = true;
                    core.WorldFilter.RaiseChangeObject(item, WorldChangeType.IdentReceived);
                }
                core.Host.Actions.Requests.Clear();
                if (second == 2)
                {
                    Console.WriteLine("game: the robe moves to another slot");
                    // From second 2 the robe reports slot 8 instead of 2, and StorageChange is
                    // raised to announce the move.
                    robe.Longs[LongValueKey.EquippedSlots] = 8;
                    core.WorldFilter.RaiseChangeObject(robe, WorldChangeType.StorageChange);
                }
                if (second == 3)
                {
                    // The gauntlets are filled to their maximum of 1000 before the chat line that
                    // names them is raised.
                    gauntlets.Longs[LongValueKey.CurrentMana] = 1000;
                    Console.WriteLine("chat: The Mana Stone gives 100 points of mana to the following items: Gauntlets of Might");
                    core.RaiseChatBoxMessage("The Mana Stone gives 100 points of mana to the following items: Gauntlets of Might");
                }
                Print(squire.DefaultView, second);
            }
            core.Unload(squire);
            Console.WriteLine("Squire unloaded");
        }

        /// <summary>
        /// Icon is id % 100, so 1001 gives 1. The mana values go into Longs and the rate into
        /// Doubles.
        /// </summary>
        private static WorldObject Item(int id, string name, int slots, int mana, int maximum, double rate, bool identified)
        {
            WorldObject item = new WorldObject { Id = id, Name = name, Icon = id % 100, HasIdData = identified };
            item.Longs[LongValueKey.EquippedSlots] = slots;
            item.Longs[LongValueKey.CurrentMana] = mana;
            item.Longs[LongValueKey.MaximumMana] = maximum;
            item.Doubles[DoubleValueKey.ManaRateOfChange] = rate;
            return item;
        }

        private static void Print(ViewWrapper view, int second)
        {
            // Prints seven columns of each lstKit row, taking a cell's data from sub 0 or, where
            // that is null, its icon from sub 1.
            ListWrapper list = (ListWrapper)view.Controls["lstKit"];
            Console.WriteLine("--- after " + second + " s: " + view.Title);
            for (int row = 0; row < list.RowCount; row++)
            {
                Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, 7).Select(c => list[row][c][0] ?? list[row][c][1])));
            }
            Console.WriteLine("  " + ((StaticWrapper)view.Controls["lblTotal"]).Text);
            Console.WriteLine("  " + ((StaticWrapper)view.Controls["lblVersion"]).Text);
        }
    }
}

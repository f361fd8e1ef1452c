// Stand-in for Decal's wrappers (Decal.Adapter.Wrappers) of the Asheron's Call client: the view's controls,
// the character, its world objects and the identify request to the game server; the game side fills and raises them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Decal.Adapter.Wrappers
{
    public class ViewWrapper
    {
        public string Title { get; set; }

        public Dictionary<string, object> Controls { get; } = new Dictionary<string, object>();
    }

    public class StaticWrapper
    {
        public string Text { get; set; }
    }

    public class ListWrapper
    {
        private readonly int columns;
        private readonly List<ListRow> rows = new List<ListRow>();

        public ListWrapper(int columns)
        {
            this.columns = columns;
        }

        public int RowCount
        {
            get { return this.rows.Count; }
        }

        public ListRow this[int row]
        {
            get { return this.rows[row]; }
        }

        public ListRow Add()
        {
            ListRow row = new ListRow(this.columns);
            this.rows.Add(row);
            return row;
        }

        public void Delete(int row)
        {
            this.rows.RemoveAt(row);
        }
    }

    public class ListRow
    {
        private readonly ListColumn[] columns;

        public ListRow(int columns)
        {
            this.columns = Enumerable.Range(0, columns).Select(c => new ListColumn()).ToArray();
        }

        public ListColumn this[int column]
        {
            get { return this.columns[column]; }
        }
    }

    /// <summary>
    /// A row's cell: sub 0 holds its data, sub 1 its icon
    /// </summary>
    public class ListColumn
    {
        private readonly object[] subs = new object[2];

        public object this[int sub]
        {
            get { return this.subs[sub]; }
            set { this.subs[sub] = value; }
        }
    }

    public class PluginHost
    {
        public HooksWrapper Actions { get; } = new HooksWrapper();
    }

    public class HooksWrapper
    {
        /// <summary>
        /// Ids of the identify requests sent to the game server, for the game side to answer
        /// </summary>
        public List<int> Requests { get; } = new List<int>();

        /// <summary>
        /// Only adds the id to Requests and asks no server, unlike Decal, where RequestId sends an
        /// identify request to the game. Here a reply comes only when the game side sets HasIdData
        /// and raises IdentReceived.
        /// </summary>
        public void RequestId(int id)
        {
            this.Requests.Add(id);
        }
    }

    public class CharacterFilter
    {
        public event EventHandler LoginComplete;

        public List<EnchantmentWrapper> Enchantments { get; } = new List<EnchantmentWrapper>();

        public void RaiseLoginComplete()
        {
            LoginComplete?.Invoke(this, EventArgs.Empty);
        }
    }

    public class EnchantmentWrapper
    {
        public int SpellId { get; set; }

        public int TimeRemaining { get; set; }
    }

    public class WorldFilter
    {
        public event EventHandler<ChangeObjectEventArgs> ChangeObject;

        public List<WorldObject> Inventory { get; } = new List<WorldObject>();

        /// <summary>
        /// Gives the live list itself, not the WorldObjectCollection that Decal's GetInventory
        /// returns.
        /// </summary>
        public List<WorldObject> GetInventory()
        {
            return this.Inventory;
        }

        public void RaiseChangeObject(WorldObject changed, WorldChangeType change)
        {
            ChangeObject?.Invoke(this, new ChangeObjectEventArgs { Changed = changed, Change = change });
        }
    }

    public class ChangeObjectEventArgs : EventArgs
    {
        public WorldObject Changed { get; set; }

        public WorldChangeType Change { get; set; }
    }

    public enum WorldChangeType
    {
        ObjectCreate,
        StorageChange,
        IdentReceived
    }

    public enum LongValueKey
    {
        EquippedSlots,
        CurrentMana,
        MaximumMana,
        SpellCount,
        ActiveSpellCount,
        AssociatedSpell
    }

    public enum DoubleValueKey
    {
        ManaRateOfChange
    }

    public class WorldObject
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int Icon { get; set; }

        public bool HasIdData { get; set; }

        public Dictionary<LongValueKey, int> Longs { get; } = new Dictionary<LongValueKey, int>();

        public Dictionary<DoubleValueKey, double> Doubles { get; } = new Dictionary<DoubleValueKey, double>();

        public List<int> Spells { get; } = new List<int>();

        public List<int> ActiveSpells { get; } = new List<int>();

        public int Values(LongValueKey key)
        {
            int value;
            return key == LongValueKey.SpellCount ? this.Spells.Count
                : key == LongValueKey.ActiveSpellCount ? this.ActiveSpells.Count
                : this.Longs.TryGetValue(key, out value) ? value : 0;
        }

        public double Values(DoubleValueKey key)
        {
            return this.Values(key, 0);
        }

        public double Values(DoubleValueKey key, double defaultValue)
        {
            double value;
            return this.Doubles.TryGetValue(key, out value) ? value : defaultValue;
        }

        public bool Exists(LongValueKey key)
        {
            return this.Longs.ContainsKey(key);
        }

        public bool Exists(DoubleValueKey key)
        {
            return this.Doubles.ContainsKey(key);
        }

        public int Spell(int index)
        {
            return this.Spells[index];
        }

        public int ActiveSpell(int index)
        {
            return this.ActiveSpells[index];
        }
    }
}

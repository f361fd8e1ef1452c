/*
 * Tracks the mana of equipped items and shows each one in a list, sorted by how long its mana will
 * last. Game events feed the data: a storage change or a mana stone chat message asks for fresh
 * identification of equipped items, and each identification or creation of an equipped item
 * records the current time in lastIDs. After login, a one-second timer calls RefreshList.
 * RefreshList builds a KitInfo record for each equipped item, estimates the remaining time and the
 * mana drained since that item's last timestamp, then updates, adds or deletes rows and re-sorts
 * them. Exceptions in the handlers and in RefreshList are caught and written to trace output by
 * Debug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Decal.Adapter;
using Decal.Filters;

namespace Squire
{
    [FriendlyName("Squire")]
    [View("Squire.View.xml")]
    public class Squire : PluginBase
    {
        #region Constructor

        public Squire()
        {

        }

        #endregion

        #region Controls

        /// <summary>
        /// The list uses seven columns per row: 0 item icon (sub-cell 1), 1 name, 2 active icon
        /// (sub-cell 1), 3 mana text, 4 time text, 5 object id and 6 the sort key in seconds.
        /// </summary>
        [ControlReference("lstKit")]
        private Decal.Adapter.Wrappers.ListWrapper lstKit;

        [ControlReference("lblTotal")]
        private Decal.Adapter.Wrappers.StaticWrapper lblTotal;

        [ControlReference("lblVersion")]
        private Decal.Adapter.Wrappers.StaticWrapper lblVersion;

        #endregion

        #region Public Fields

        /// <summary>
        /// Added to an item's Icon value before it is written into column 0 of a row.
        /// </summary>
        private const int SpecialIconId = 100663296;
        /// <summary>
        /// ActiveIconShow and ActiveIconHide are written into column 2 to show whether RefreshList
        /// judged the item's spells to be in effect.
        /// </summary>
        private const int ActiveIconShow = 100667897;
        private const int ActiveIconHide = 100667896;

        /// <summary>
        /// Created at construction but only wired to OnTimer and started in OnLoginComplete;
        /// Shutdown unhooks, disposes and nulls it.
        /// </summary>
        private Timer ticker = new Timer();
        /// <summary>
        /// Maps object id to the local time its identification data last arrived. RefreshList
        /// measures elapsed mana drain from this time.
        /// </summary>
        private Dictionary<int, DateTime> lastIDs = new Dictionary<int, DateTime>();

        #endregion

        #region Startup/Shutdown

        /// <summary>
        /// Plugin startup
        /// </summary>
        protected override void Startup()
        {
            try
            {
                // Handlers are attached here and detached in Shutdown with matching delegates, so
                // the same methods are removed.
                Core.CharacterFilter.LoginComplete +=
                    new EventHandler(OnLoginComplete);
                Core.WorldFilter.ChangeObject +=
                    new EventHandler<Decal.Adapter.Wrappers.ChangeObjectEventArgs>(OnChangeObject);
                Core.ChatBoxMessage +=
                    new EventHandler<ChatTextInterceptEventArgs>(OnChatBoxMessage);

                this.lblVersion.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
            }
            catch (Exception ex)
            {
                Debug(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Plugin shutdown
        /// </summary>
        protected override void Shutdown()
        {
            try
            {
                // The null check lets Shutdown run even if the timer was already torn down.
                if (ticker != null)
                {
                    ticker.Stop();
                    ticker.Tick -= new EventHandler(OnTimer);
                    ticker.Dispose();
                    ticker = null;
                }

                Core.ChatBoxMessage -=
                    new EventHandler<ChatTextInterceptEventArgs>(OnChatBoxMessage);
                Core.WorldFilter.ChangeObject -=
                    new EventHandler<Decal.Adapter.Wrappers.ChangeObjectEventArgs>(OnChangeObject);
                Core.CharacterFilter.LoginComplete -=
                    new EventHandler(OnLoginComplete);
            }
            catch (Exception ex)
            {
                Debug(ex.Message, ex.StackTrace);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Character has logged in
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoginComplete(object sender, EventArgs e)
        {
            try
            {
                // Fills the list once at login, without waiting for the first timer tick one
                // second later.
                RefreshList();
                ticker.Interval = 1000; // once per second
                ticker.Tick += new EventHandler(OnTimer);
                ticker.Enabled = true;
            }
            catch (Exception ex)
            {
                Debug(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Character recieves a change in properties for an object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnChangeObject(object sender, Decal.Adapter.Wrappers.ChangeObjectEventArgs e)
        {
            try
            {
                // A storage change on an equipped item asks the server for its identification
                // data. The reply arrives later as IdentReceived.
                if (e.Change == Decal.Adapter.Wrappers.WorldChangeType.StorageChange && e.Changed.Values(Decal.Adapter.Wrappers.LongValueKey.EquippedSlots) > 0)
                {
                    Host.Actions.RequestId(e.Changed.Id);
                }
                // Only equipped items get a timestamp. The indexer assignment overwrites the
                // earlier time for a repeated id instead of throwing.
                if (e.Change == Decal.Adapter.Wrappers.WorldChangeType.IdentReceived || e.Change == Decal.Adapter.Wrappers.WorldChangeType.ObjectCreate)
                {
                    if (e.Changed.Values(Decal.Adapter.Wrappers.LongValueKey.EquippedSlots) > 0)
                    {
                        lastIDs[e.Changed.Id] = DateTime.Now;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Character has recevied a message.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChatBoxMessage(object sender, ChatTextInterceptEventArgs e)
        {
            try
            {
                // Only these messages trigger a refresh. The text after the first ':' is searched
                // for each equipped item's name, and each match has its identification data
                // requested again, so its new mana value is read.
                if (e.Text.StartsWith("The Mana Stone gives"))
                {
                    foreach (var item in Core.WorldFilter.GetInventory())
                    {
                        if (item.Values(Decal.Adapter.Wrappers.LongValueKey.EquippedSlots) > 0 &&
                            e.Text.Remove(0, e.Text.IndexOf(':')).Contains(item.Name))
                        {
                            Host.Actions.RequestId(item.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Character recieves a tick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimer(object sender, EventArgs e)
        {
            RefreshList();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Per-refresh snapshot of one equipped item: the object, whether its spells are judged in
        /// effect, the estimated time left, and the mana estimated as drained since the last
        /// identification.
        /// </summary>
        private class KitInfo
        {
            public Decal.Adapter.Wrappers.WorldObject obj = null;
            public bool active = false;
            public TimeSpan time = new TimeSpan();
            public int reduceMana = 0;
            public double manaRate
            {
                get
                {
                    // Worked example with a rate of -0.05 (a missing rate defaults to 1): -0.2 /
                    // -0.05 = 4, ceiling 4, times 5 gives 20; floor(0.25) = 0 is raised to 1. The
                    // result is 20 / 1 = 20. Integer division truncates, so a rate of -0.5 gives 5
                    // / 2 = 2.
                    int effectTime = ((int)Math.Ceiling(-0.2 / obj.Values(Decal.Adapter.Wrappers.DoubleValueKey.ManaRateOfChange, 1)) * 5);
                    int manaCount = (int)Math.Floor(-5 * obj.Values(Decal.Adapter.Wrappers.DoubleValueKey.ManaRateOfChange, 1));
                    manaCount = (manaCount < 1) ? 1 : manaCount;
                    return effectTime / manaCount;
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole list from current inventory and enchantments on each call. Rows are
        /// matched to items by the id in column 5.
        /// </summary>
        private void RefreshList()
        {
            try
            {
                FileService service = Core.Filter<FileService>();

                int total = 0;
                double effectTime;
                int manaCount;
                Spell spell;
                bool found;
                List<int> active = new List<int>();
                List<int> mana = new List<int>();

                // Character enchantments with TimeRemaining -1 are collected as candidates that
                // can satisfy an item's spell. This list is shared across all items in the loop
                // below.
                foreach (var enchant in Core.CharacterFilter.Enchantments)
                    if (enchant.TimeRemaining == -1)
                        active.Add(enchant.SpellId);

                // Find all kits
                Dictionary<int, KitInfo> kits = new Dictionary<int, KitInfo>();
                foreach (Decal.Adapter.Wrappers.WorldObject item in Core.WorldFilter.GetInventory())
                {
                    // Only items with a non-zero EquippedSlots value become kits. Items without
                    // identification data keep active false and a zero time.
                    if (item.Values(Decal.Adapter.Wrappers.LongValueKey.EquippedSlots) > 0)
                    {
                        kits[item.Id] = new KitInfo();
                        kits[item.Id].obj = item;
                        if (item.HasIdData)
                        {
                            kits[item.Id].active = true;
                            // mana is reused and refilled per item with that item's own active
                            // spells.
                            mana.Clear();
                            for (int i = 0; i < item.Values(Decal.Adapter.Wrappers.LongValueKey.ActiveSpellCount); i++)
                                mana.Add(item.ActiveSpell(i));
                            for (int i = 0; i < item.Values(Decal.Adapter.Wrappers.LongValueKey.SpellCount); i++)
                            {
                                int spellId = item.Spell(i);
                                // The spell matching AssociatedSpell is skipped, as are debuffs
                                // below. Every other spell must be matched by an item active spell
                                // or a character enchantment of the same Family with Difficulty at
                                // least as high; otherwise the kit is marked inactive.
                                if (!item.Exists(Decal.Adapter.Wrappers.LongValueKey.AssociatedSpell) || item.Values(Decal.Adapter.Wrappers.LongValueKey.AssociatedSpell) != spellId)
                                {
                                    spell = service.SpellTable.GetById(spellId);
                                    if (!spell.IsDebuff)
                                    {
                                        found = false;
                                        foreach (int id in mana)
                                        {
                                            if (service.SpellTable.GetById(id).Family == spell.Family &&
                                                service.SpellTable.GetById(id).Difficulty >= spell.Difficulty)
                                            {
                                                mana.Remove(spellId);
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (!found)
                                        {
                                            found = false;
                                            foreach (int id in active)
                                            {
                                                if (service.SpellTable.GetById(id).Family == spell.Family &&
                                                    service.SpellTable.GetById(id).Difficulty >= spell.Difficulty)
                                                {
                                                    active.Remove(spellId);
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (!found)
                                            {
                                                kits[item.Id].active = false;
                                            }
                                        }
                                    }
                                }
                            }
                            // Same derivation as KitInfo.manaRate, kept here as seconds per
                            // manaCount units. For example, 900 CurrentMana at rate -0.05 gives
                            // 900 * 20 / 1 = 18000 s, which is 5 hours.
                            effectTime = ((int)Math.Ceiling(-0.2 / item.Values(Decal.Adapter.Wrappers.DoubleValueKey.ManaRateOfChange)) * 5);
                            manaCount = (int)Math.Floor(-5 * item.Values(Decal.Adapter.Wrappers.DoubleValueKey.ManaRateOfChange, 1));
                            manaCount = (manaCount < 1) ? 1 : manaCount;
                            kits[item.Id].time = new TimeSpan(0, 0, (int)(item.Values(Decal.Adapter.Wrappers.LongValueKey.CurrentMana) * effectTime / manaCount));
                            if (kits[item.Id].active)
                            {
                                // For an active kit, the time since its last identification is
                                // subtracted. reduceMana converts that time to mana units, for
                                // example 100 s / 20 * 1 = 5, and is capped at CurrentMana.
                                kits[item.Id].time -= (DateTime.Now - lastIDs[item.Id]);
                                kits[item.Id].reduceMana = (int)((DateTime.Now - lastIDs[item.Id]).TotalSeconds / effectTime * manaCount);
                                if (kits[item.Id].reduceMana > item.Values(Decal.Adapter.Wrappers.LongValueKey.CurrentMana))
                                {
                                    kits[item.Id].reduceMana = item.Values(Decal.Adapter.Wrappers.LongValueKey.CurrentMana);
                                }
                            }
                            else
                            {
                                kits[item.Id].reduceMana = 0;
                            }
                        }
                    }
                }
                // i only advances when a row is kept, because Delete shifts the following rows up
                // into slot i.
                for (int i = 0; i < lstKit.RowCount;)
                {
                    int id = (int)lstKit[i][5][0];
                    if (kits.ContainsKey(id))
                    {
                        lstKit[i][0][1] = (kits[id].obj.Icon + SpecialIconId);
                        lstKit[i][1][0] = kits[id].obj.Name;
                        // Items still lacking identification data have it requested on every
                        // refresh until it arrives.
                        if (!kits[id].obj.HasIdData)
                        {
                            Host.Actions.RequestId(id);
                        }
                        if (kits[id].obj.HasIdData && kits[id].obj.Exists(Decal.Adapter.Wrappers.DoubleValueKey.ManaRateOfChange))
                        {
                            lstKit[i][2][1] = kits[id].active ? ActiveIconShow : ActiveIconHide;
                            lstKit[i][3][0] = (kits[id].obj.Values(Decal.Adapter.Wrappers.LongValueKey.CurrentMana) - (kits[id].active ? kits[id].reduceMana : 0)) + " / " + kits[id].obj.Values(Decal.Adapter.Wrappers.LongValueKey.MaximumMana);
                            // Formatted as whole hours plus two-digit minutes, for example 18000 s
                            // gives "5h00m".
                            lstKit[i][4][0] = Math.Floor(kits[id].time.TotalHours).ToString() + "h" + ((kits[id].time.Minutes < 10) ? "0" : "") + kits[id].time.Minutes.ToString() + "m";
                            // Adds the mana each identified item still needs, for example max 1000
                            // - (current 900 - drained 5) = 105. Rows shown as "-" add nothing.
                            total += (kits[id].obj.Values(Decal.Adapter.Wrappers.LongValueKey.MaximumMana) - (kits[id].obj.Values(Decal.Adapter.Wrappers.LongValueKey.CurrentMana) - (kits[id].active ? kits[id].reduceMana : 0)));
                            lstKit[i][6][0] = kits[id].time.TotalSeconds;
                        }
                        else
                        {
                            lstKit[i][2][1] = null;
                            lstKit[i][3][0] = "-";
                            lstKit[i][4][0] = "-";
                            // double.MaxValue as the sort key places rows without a rate at the
                            // end after sorting.
                            lstKit[i][6][0] = double.MaxValue;
                        }
                        // Removing matched ids leaves only new items in kits for the add loop
                        // below.
                        kits.Remove(id);
                        i++;
                    }
                    else
                    {
                        lstKit.Delete(i);
                    }
                }
                foreach (int id in kits.Keys)
                {
                    Decal.Adapter.Wrappers.ListRow row = lstKit.Add();
                    row[0][1] = (kits[id].obj.Icon + SpecialIconId);
                    row[1][0] = kits[id].obj.Name;
                    // New rows get only icon, name, id and sort key. Their mana and time columns
                    // are filled on the next refresh that finds them.
                    row[5][0] = id;
                    row[6][0] = double.MaxValue;
                }
                if (lstKit.RowCount > 1)
                {
                    int swapped;
                    object o;
                    // Bubble sort ascending on column 6. Rows can't be moved, so all seven cells
                    // are swapped one by one. The loop repeats until a full pass makes no swap.
                    do
                    {
                        swapped = 0;
                        for (int i = 0; i < lstKit.RowCount - 1; i++)
                        {
                            if ((double)lstKit[i][6][0] > (double)lstKit[i + 1][6][0])
                            {
                                o = lstKit[i][0][1]; lstKit[i][0][1] = lstKit[i + 1][0][1]; lstKit[i + 1][0][1] = o;
                                o = lstKit[i][1][0]; lstKit[i][1][0] = lstKit[i + 1][1][0]; lstKit[i + 1][1][0] = o;
                                o = lstKit[i][2][1]; lstKit[i][2][1] = lstKit[i + 1][2][1]; lstKit[i + 1][2][1] = o;
                                o = lstKit[i][3][0]; lstKit[i][3][0] = lstKit[i + 1][3][0]; lstKit[i + 1][3][0] = o;
                                o = lstKit[i][4][0]; lstKit[i][4][0] = lstKit[i + 1][4][0]; lstKit[i + 1][4][0] = o;
                                o = lstKit[i][5][0]; lstKit[i][5][0] = lstKit[i + 1][5][0]; lstKit[i + 1][5][0] = o;
                                o = lstKit[i][6][0]; lstKit[i][6][0] = lstKit[i + 1][6][0]; lstKit[i + 1][6][0] = o;
                                swapped++;
                            }
                        }
                    } while (swapped > 0);
                    // After sorting, row 0 holds the shortest remaining time, and its time text
                    // goes into the window title.
                    this.DefaultView.Title = "Squire [" + lstKit[0][4][0] + "]";
                }
                else
                {
                    this.DefaultView.Title = "Squire";
                }
                this.lblTotal.Text = "Total mana required to fill kit: " + total;
            }
            catch (Exception ex)
            {
                Debug(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes the message and stack trace to System.Diagnostics trace output under the category
        /// "Squire".
        /// </summary>
        private void Debug(string error, string trace)
        {
            System.Diagnostics.Trace.WriteLine(error + Environment.NewLine + trace, "Squire");
        }
        #endregion
    }
}

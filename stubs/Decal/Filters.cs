// Stand-in for Decal's filters (Decal.Filters): the game's spell table, filled by the game side.
using System.Collections.Generic;

namespace Decal.Filters
{
    public class FileService
    {
        public SpellTable SpellTable { get; } = new SpellTable();
    }

    public class SpellTable
    {
        private readonly Dictionary<int, Spell> spells = new Dictionary<int, Spell>();

        public void Add(Spell spell)
        {
            this.spells[spell.Id] = spell;
        }

        public Spell GetById(int id)
        {
            return this.spells[id];
        }
    }

    public class Spell
    {
        public int Id { get; set; }

        public int Family { get; set; }

        public int Difficulty { get; set; }

        public bool IsDebuff { get; set; }
    }
}

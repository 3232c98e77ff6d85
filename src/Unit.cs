/*
 * Holds one unit's editable stats, inheritance flag and name, plus flag arrays for 21 weapons and
 * 4 armors whose counts are recomputed on every read.
 */
using System;

namespace KongmingEditor
{
    class Unit
    {
        public int Index;
        public string Name = "";
        public string InheritName = "";
        public int Atk, Int, Lead, Hp, Strat, Move, Agi, AttRange;
        public bool Inherit;
        public bool[] Weapons = new bool[21];
        public bool[] Armors = new bool[4];
        public int WeaponCount { get { int c = 0; foreach (bool b in Weapons) if (b) c++; return c; } }
        public int ArmorCount { get { int c = 0; foreach (bool b in Armors) if (b) c++; return c; } }
    }
}

// Stand-in for the game's Verse namespace: only the members the mod calls, each doing the plain
// thing so that the mod's code runs outside the game.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }

    public class Def
    {
        public string defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static IEnumerable<T> AllDefs => defs;

        public static void Add(T def) => defs.Add(def);

        public static void Remove(T def) => defs.Remove(def);

        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);
    }

    public class GeneDef : Def
    {
    }

    public class PawnKindDef : Def
    {
    }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public class Map
    {
        public readonly List<Thing> things = new List<Thing>();
    }

    public class Thing
    {
        public Map Map { get; internal set; }
        public IntVec3 Position { get; internal set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; set; }
        public virtual string LabelCap => GetType().Name;
    }

    public enum ThingPlaceMode
    {
        Direct,
        Near
    }

    public static class GenPlace
    {
        // Direct puts the thing on the cell; Near takes the free cell closest to it, ring by ring.
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            // Near here treats any cell with no thing on it as free and has no map bounds, so the
            // loop ends only on success. The game also checks that the cell is in bounds and can
            // be stood on.
            for (int radius = 0; ; radius++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != radius) continue;
                        var cell = new IntVec3(center.x + dx, center.y, center.z + dz);
                        bool free = !map.things.Any(t => t.Position.x == cell.x && t.Position.z == cell.z);
                        if (mode == ThingPlaceMode.Direct || free)
                        {
                            thing.Map = map;
                            thing.Position = cell;
                            map.things.Add(thing);
                            return true;
                        }
                    }
                }
            }
        }
    }

    public enum Gender
    {
        None,
        Male,
        Female
    }

    public class Name
    {
        private readonly string text;

        public Name(string text)
        {
            this.text = text;
        }

        public override string ToString() => text;
    }

    public class Pawn : Thing
    {
        public PawnKindDef kindDef;
        public Gender gender;
        public Pawn_GeneTracker genes;
        public RimWorld.Pawn_RelationsTracker relations;
        public Name Name { get; set; }
        public RimWorld.Faction Faction { get; set; }
        public override string LabelCap => Name?.ToString();
    }

    public class Gene
    {
        public GeneDef def;
    }

    public class Pawn_GeneTracker
    {
        private readonly List<Gene> endogenes = new List<Gene>();
        private readonly List<Gene> xenogenes = new List<Gene>();
        private RimWorld.XenotypeDef xenotype = null; // the mod writes it by reflection

        /// <summary>
        /// The pawn argument is ignored and not stored, unlike the game's gene tracker, which keeps
        /// a reference to its pawn.
        /// </summary>
        public Pawn_GeneTracker(Pawn pawn)
        {
        }

        public List<Gene> Endogenes => endogenes;
        public List<Gene> Xenogenes => xenogenes;
        public RimWorld.XenotypeDef Xenotype => xenotype;

        public Gene AddGene(GeneDef geneDef, bool xenogene)
        {
            var gene = new Gene { def = geneDef };
            (xenogene ? xenogenes : endogenes).Add(gene);
            return gene;
        }

        /// <summary>
        /// Any gene present counts here, whereas the game's HasActiveGene also requires the gene to
        /// be active, so an overridden gene would not count there.
        /// </summary>
        public bool HasActiveGene(GeneDef geneDef) => endogenes.Concat(xenogenes).Any(g => g.def == geneDef);

        public void RemoveGene(Gene gene)
        {
            if (!xenogenes.Remove(gene)) endogenes.Remove(gene);
        }
    }

    public static class GenCollection
    {
        private static readonly Random random = new Random();

        public static T RandomElement<T>(this IList<T> list) => list[random.Next(list.Count)];
    }

    public static class PawnGenerator
    {
        private static readonly Random random = new Random();
        private static int generated;

        public static Pawn GeneratePawn(PawnKindDef kind, RimWorld.Faction faction = null)
        {
            var pawn = new Pawn
            {
                kindDef = kind,
                Faction = faction,
                gender = random.Next(2) == 0 ? Gender.Male : Gender.Female,
                Name = new Name((kind?.defName ?? "Pawn") + " " + ++generated)
            };
            pawn.genes = new Pawn_GeneTracker(pawn);
            pawn.relations = new RimWorld.Pawn_RelationsTracker();
            return pawn;
        }
    }
}

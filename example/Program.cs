// Does the game's part for the mod: registers the defs the Genes40k mod would load, loads the
// Genes40k stand-in and the mod, runs the mod's [StaticConstructorOnStartup] class constructors as
// the game does once mods are loaded, then triggers a vat birth and prints the child.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Genes40k;
using RimWorld;
using Verse;

namespace Genes40kCompat.Example
{
    /// <summary>
    /// Game needs LoadMods to run before any vat or embryo code, because it registers the defs
    /// those look up by name. Main calls it first, and the test constructor calls it before every
    /// test.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Set on the first call so later calls return at once. Without it, every call would append
        /// a second copy of each def to DefDatabase's lists.
        /// </summary>
        private static bool loaded;

        public static void LoadMods()
        {
            if (loaded) return;
            loaded = true;
            var geneNames = new[]
            {
                "BEWH_ImmortisGland", "BEWH_TempestusOcularium", "BEWH_ThalaxCortex", "BEWH_HelixomeArray",
                "BEWH_VermillionCache", "BEWH_CelerityNexus", "BEWH_HyperionMuscleStrands",
                "BEWH_PrimarchSpecificGeneI", "BEWH_PrimarchSpecificGeneII", "BEWH_PrimarchSpecificGeneV",
                "BEWH_PrimarchSpecificGeneXI", "BEWH_PrimarchSpecificGeneXVIII", "BEWH_Primarch"
            };
            // The defs are registered before the assemblies load and the class constructors run,
            // so startup code that looks these names up with GetNamedSilentFail gets a def rather
            // than null.
            foreach (var name in geneNames)
                DefDatabase<GeneDef>.Add(new GeneDef { defName = name });
            DefDatabase<XenotypeDef>.Add(new XenotypeDef { defName = "BEWH_Primarch" });

            // The return value is discarded; the call only loads the Genes40k assembly by name
            // before the mod's types are scanned.
            Assembly.Load("Genes40k");
            // Only types that carry the attribute directly (inherit false) are run.
            // RunClassConstructor runs each static constructor at most once, even if LoadMods were
            // called again.
            foreach (var type in Assembly.Load("Genes40kCompat").GetTypes())
                if (type.IsDefined(typeof(StaticConstructorOnStartup), false))
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        public static void Main()
        {
            LoadMods();
            // The map starts empty, so Direct placement puts the vat exactly on (10, 0, 10).
            var map = new Map();
            var vat = new Building_PrimarchGrowthVat();
            GenPlace.TryPlaceThing(vat, new IntVec3(10, 0, 10), map, ThingPlaceMode.Direct);
            // The mother gets a new Faction and the father gets none, so the output shows which
            // parent's faction and relations reach the child.
            var embryo = new PrimarchEmbryo
            {
                Mother = PawnGenerator.GeneratePawn(kind: PawnKindDefOf.SpaceRefugee, faction: new Faction()),
                Father = PawnGenerator.GeneratePawn(kind: PawnKindDefOf.SpaceRefugee, faction: null)
            };
            // GetNamedSilentFail returns null for an unknown name, so this relies on LoadMods
            // having registered BEWH_Primarch and BEWH_HelixomeArray.
            embryo.PrimarchGenes.GenesListForReading.Add(DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_Primarch"));
            embryo.birthGenes.GenesListForReading.Add(DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_HelixomeArray"));
            vat.containedEmbryo = embryo;

            // Any child made by the birth is added to map.things, which is where the loop below
            // finds it.
            vat.EmbryoBirth();

            // map.things also holds the vat, so OfType<Pawn> keeps only the pawns, normally the
            // one child.
            foreach (var child in map.things.OfType<Pawn>())
            {
                Console.WriteLine($"Child {child.Name} stands at {child.Position}, next to the vat at {vat.Position}");
                Console.WriteLine("  endogenes: " + string.Join(", ", child.genes.Endogenes.Select(g => g.def.defName)));
                Console.WriteLine("  xenogenes: " + string.Join(", ", child.genes.Xenogenes.Select(g => g.def.defName)));
                // Xenotype is read with ?., so a child whose tracker never had a xenotype written
                // prints an empty name instead of throwing.
                Console.WriteLine($"  xenotype: {child.genes.Xenotype?.defName}, gender: {child.gender}");
                foreach (var relation in child.relations.DirectRelations)
                    Console.WriteLine($"  relation: {relation.def.defName} {relation.otherPawn.Name}");
            }
        }
    }
}

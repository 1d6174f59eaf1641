/*
 * xUnit tests for the compat mod, run against the stubbed game after Game.LoadMods has registered
 * the defs and run the mod's startup constructors. They check that the mod's Harmony patches are
 * in place and follow vat births, with and without an embryo, through to the child on the map.
 * They also cover the gene-adding helper's rules on duplicates, special genes, gender and xenogene
 * cleanup. Every test shares static state: the DefDatabase lists, the mod settings and the global
 * Harmony patches. For that reason parallel runs are disabled, and tests that change this state
 * put it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Genes40k;
using Genes40kCompat;
using Genes40kCompat.Example;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test; the loaded flag
    /// in Game turns every call after the first into a no-op.
    /// </summary>
    public ModTests()
    {
        Game.LoadMods();
    }

    /// <summary>
    /// Returns null for a name that is not registered, which the test that removes the default
    /// genes relies on.
    /// </summary>
    private static GeneDef Gene(string defName) => DefDatabase<GeneDef>.GetNamedSilentFail(defName);

    private static string[] DefNames(IEnumerable<Gene> genes) => genes.Select(g => g.def.defName).ToArray();

    private static bool IsSpecial(string defName) => defName.StartsWith("BEWH_PrimarchSpecificGene");

    /// <summary>
    /// The seven registered genes that are neither BEWH_Primarch nor a special gene.
    /// </summary>
    private static readonly string[] DefaultGenes =
    {
        "BEWH_ImmortisGland", "BEWH_TempestusOcularium", "BEWH_ThalaxCortex", "BEWH_HelixomeArray",
        "BEWH_VermillionCache", "BEWH_CelerityNexus", "BEWH_HyperionMuscleStrands"
    };

    /// <summary>
    /// The map is fresh, so Direct placement puts the vat on (5, 0, 5). A null embryo is allowed
    /// and models an empty vat.
    /// </summary>
    private static (Map, Building_PrimarchGrowthVat) VatOnMap(PrimarchEmbryo embryo)
    {
        var map = new Map();
        var vat = new Building_PrimarchGrowthVat { containedEmbryo = embryo };
        GenPlace.TryPlaceThing(vat, new IntVec3(5, 0, 5), map, ThingPlaceMode.Direct);
        return (map, vat);
    }

    /// <summary>
    /// Next to means the same map and a distance of at most one cell on both x and z. The vat's own
    /// cell also passes.
    /// </summary>
    private static void AssertNextTo(Thing vat, Thing child)
    {
        Assert.Same(vat.Map, child.Map);
        Assert.True(Math.Abs(child.Position.x - vat.Position.x) <= 1 && Math.Abs(child.Position.z - vat.Position.z) <= 1);
    }

    [Fact]
    public void StartPatchesBothTargets()
    {
        var applyBirthOutcome = AccessTools.Method(typeof(PregnancyUtility), "ApplyBirthOutcome");
        var embryoBirth = AccessTools.Method(typeof(Building_PrimarchGrowthVat), "EmbryoBirth");
        // The owner is the Harmony ID each patch was registered under. ApplyBirthOutcome must
        // carry a finalizer and EmbryoBirth a prefix, each under its own ID.
        Assert.Contains(Harmony.GetPatchInfo(applyBirthOutcome).Finalizers,
            p => p.owner == "com.yourname.genes40kcompat.applybirthsafety");
        Assert.Contains(Harmony.GetPatchInfo(embryoBirth).Prefixes,
            p => p.owner == "com.yourname.genes40kcompat.embryobirth");
    }

    [Fact]
    public void VatBirthMakesTheChildFromTheEmbryoThroughApplyBirthOutcome()
    {
        var mother = PawnGenerator.GeneratePawn(kind: PawnKindDefOf.SpaceRefugee, faction: new Faction());
        var embryo = new PrimarchEmbryo { Mother = mother };
        embryo.PrimarchGenes.GenesListForReading.Add(Gene("BEWH_Primarch"));
        embryo.birthGenes.GenesListForReading.Add(Gene("BEWH_HelixomeArray"));
        var (map, vat) = VatOnMap(embryo);

        vat.EmbryoBirth();

        // Assert.Single fails on zero or several pawns; the vat is in map.things but is not a
        // Pawn.
        var child = Assert.Single(map.things.OfType<Pawn>());
        Assert.Null(vat.containedEmbryo); // emptied, so the birth does not repeat
        Assert.Same(mother.Faction, child.Faction); // made by ApplyBirthOutcome, not the generator
        AssertNextTo(vat, child);
        var genes = DefNames(child.genes.Endogenes);
        Assert.Contains("BEWH_Primarch", genes);
        // The birth gene must appear exactly once, so the embryo's copy and the added defaults
        // must not duplicate it.
        Assert.Single(genes, "BEWH_HelixomeArray");
        // Exactly one special gene is chosen, never none or several.
        Assert.Single(genes, IsSpecial);
        Assert.Equal("BEWH_Primarch", child.genes.Xenotype.defName);
        Assert.Contains(child.relations.DirectRelations, r => r.def == PawnRelationDefOf.Parent && r.otherPawn == mother);
    }

    [Fact]
    public void VatBirthWithoutEmbryoYieldsARefugeeWithNoFaction()
    {
        var (map, vat) = VatOnMap(null);

        // The prefix is called directly rather than through EmbryoBirth. Returning false is the
        // Harmony signal to skip the original method, so the child here comes from the prefix
        // alone.
        Assert.False(EmbryoBirthCompat.EmbryoBirthPrefix(vat)); // the vat's own EmbryoBirth is skipped

        var child = Assert.Single(map.things.OfType<Pawn>());
        Assert.Same(PawnKindDefOf.SpaceRefugee, child.kindDef);
        Assert.Null(child.Faction);
        AssertNextTo(vat, child);
    }

    /// <summary>
    /// Static, because the Harmony postfix must be a static method that takes no arguments; each
    /// step sets it just before calling.
    /// </summary>
    private static Exception thrownByPostfix;

    private static void ThrowingPostfix() => throw thrownByPostfix;

    [Fact]
    public void GuardSwallowsOnlyNullReferenceExceptions()
    {
        var harmony = new Harmony("tests.throwingpostfix");
        harmony.Patch(AccessTools.Method(typeof(PregnancyUtility), "ApplyBirthOutcome"),
            postfix: new HarmonyMethod(typeof(ModTests), nameof(ThrowingPostfix)));
        try
        {
            // The postfix runs after the body, so the swallowed call returns the body's baby.
            thrownByPostfix = new NullReferenceException();
            // The NullReferenceException from the postfix must be swallowed by the mod's
            // finalizer, while the InvalidOperationException below must still reach the caller.
            Assert.IsType<Pawn>(PregnancyUtility.ApplyBirthOutcome(null, 1f, null, new List<GeneDef>(), null, null));

            thrownByPostfix = new InvalidOperationException();
            Assert.Throws<InvalidOperationException>(() =>
                PregnancyUtility.ApplyBirthOutcome(null, 1f, null, new List<GeneDef>(), null, null));
        }
        finally
        {
            // Unpatching by this test's own ID removes only the throwing postfix and leaves the
            // mod's patches for the other tests.
            harmony.UnpatchAll("tests.throwingpostfix");
        }
    }

    [Fact]
    public void ForbiddenFemaleBirthsMakeTheChildMale()
    {
        var pawn = PawnGenerator.GeneratePawn(kind: PawnKindDefOf.SpaceRefugee, faction: null);
        pawn.gender = Gender.Female;
        // The setting is static and shared by all tests, so the finally block restores it even if
        // the call throws.
        Genes40kUtils.ModSettings.allowFemalePrimarchBirths = false;
        try
        {
            // A null gene list is passed, so only the gender rule is under test here.
            SafeGeneAdder.AddGenesSafely(pawn, null);
        }
        finally
        {
            Genes40kUtils.ModSettings.allowFemalePrimarchBirths = true;
        }
        Assert.Equal(Gender.Male, pawn.gender);
    }

    [Fact]
    public void AddGenesSafelyGivesEmbryoDefaultAndOneSpecialGene()
    {
        var pawn = PawnGenerator.GeneratePawn(kind: PawnKindDefOf.SpaceRefugee, faction: null);

        // BEWH_Primarch is passed twice but must end up in the endogenes only once.
        SafeGeneAdder.AddGenesSafely(pawn, new[] { Gene("BEWH_Primarch"), Gene("BEWH_Primarch") });

        var genes = DefNames(pawn.genes.Endogenes);
        Assert.Single(genes, "BEWH_Primarch");
        // xUnit's Subset checks that its first set lies within the second, so every default gene
        // must be present.
        Assert.Subset(genes.ToHashSet(), DefaultGenes.ToHashSet());
        var special = Assert.Single(genes, IsSpecial);
        // DoesNotContain takes the item first, so this checks that the chosen special gene is
        // neither II nor XI.
        Assert.DoesNotContain(special, new[] { "BEWH_PrimarchSpecificGeneII", "BEWH_PrimarchSpecificGeneXI" });
        Assert.Equal("BEWH_Primarch", pawn.genes.Xenotype.defName);
    }

    [Fact]
    public void NoSpecialGeneForAPawnThatIsNoPrimarch()
    {
        var defaults = DefaultGenes.Select(Gene).ToList();
        // With the defaults removed, looking them up gives null. DefDatabase is static, so the
        // finally block adds them back for the other tests.
        defaults.ForEach(DefDatabase<GeneDef>.Remove);
        var pawn = PawnGenerator.GeneratePawn(kind: PawnKindDefOf.SpaceRefugee, faction: null);
        try
        {
            SafeGeneAdder.AddGenesSafely(pawn, null);
        }
        finally
        {
            defaults.ForEach(DefDatabase<GeneDef>.Add);
        }
        // With no defaults registered and no genes passed, nothing is added, not even a special
        // gene.
        Assert.Empty(pawn.genes.Endogenes);
    }

    [Fact]
    public void OnlyXenogenesThatAreAlsoEndogenesAreRemoved()
    {
        var pawn = PawnGenerator.GeneratePawn(kind: PawnKindDefOf.SpaceRefugee, faction: null);
        pawn.genes.AddGene(Gene("BEWH_HelixomeArray"), false);
        // The HelixomeArray xenogene duplicates an endogene and must be removed. The GeneII
        // xenogene has no endogene twin and must stay.
        pawn.genes.AddGene(Gene("BEWH_HelixomeArray"), true);
        pawn.genes.AddGene(Gene("BEWH_PrimarchSpecificGeneII"), true);

        SafeGeneAdder.AddGenesSafely(pawn, null);

        Assert.Equal(new[] { "BEWH_PrimarchSpecificGeneII" }, DefNames(pawn.genes.Xenogenes));
    }
}

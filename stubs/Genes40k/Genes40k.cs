// Stand-in for the Genes40k mod: only what the compat mod reaches by name, doing the plain thing.
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Genes40k
{
    public class GeneSet
    {
        public List<GeneDef> GenesListForReading { get; } = new List<GeneDef>();
    }

    public class PrimarchEmbryo
    {
        public Pawn Mother;
        public Pawn Father;
        public GeneSet PrimarchGenes = new GeneSet();
        public GeneSet birthGenes = new GeneSet();
    }

    public class Building_PrimarchGrowthVat : Thing
    {
        public PrimarchEmbryo containedEmbryo;

        // The vat's own birth: the child through the game's birth outcome, and the vat emptied.
        public void EmbryoBirth()
        {
            var embryo = containedEmbryo;
            if (embryo == null) return;
            containedEmbryo = null;
            var outcome = RitualOutcomeEffectDefOf.ChildBirth.GetInstance().GetOutcome(1f, null);
            var genes = embryo.PrimarchGenes.GenesListForReading.Concat(embryo.birthGenes.GenesListForReading).ToList();
            PregnancyUtility.ApplyBirthOutcome(outcome, 1f, null, genes, embryo.Mother, this, embryo.Father);
        }
    }

    public class Genes40kModSettings
    {
        public bool allowFemalePrimarchBirths = true;
    }

    public static class Genes40kUtils
    {
        public static Genes40kModSettings ModSettings = new Genes40kModSettings();
    }
}

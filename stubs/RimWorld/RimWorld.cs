// Stand-in for the game's RimWorld namespace: only the members the mod calls, each doing the plain
// thing so that the mod's code runs outside the game. The DefOf fields hold the game's own core
// defs, registered in the DefDatabase when first read.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    public class XenotypeDef : Def
    {
    }

    public class PawnRelationDef : Def
    {
    }

    public class PreceptDef : Def
    {
    }

    public class RitualOutcomePossibility
    {
        public string label;
        public float minQuality;
    }

    public class RitualOutcomeEffectDef : Def
    {
        public List<RitualOutcomePossibility> outcomeChances = new List<RitualOutcomePossibility>();

        public RitualOutcomeEffectWorker GetInstance() => new RitualOutcomeEffectWorker(this);
    }

    public class RitualOutcomeEffectWorker
    {
        private readonly RitualOutcomeEffectDef def;

        public RitualOutcomeEffectWorker(RitualOutcomeEffectDef def)
        {
            this.def = def;
        }

        // The best outcome whose minimum quality is reached, else the worst.
        public RitualOutcomePossibility GetOutcome(float quality, LordJob_Ritual ritual)
        {
            var ordered = def.outcomeChances.OrderBy(o => o.minQuality).ToList();
            return ordered.LastOrDefault(o => o.minQuality <= quality) ?? ordered.FirstOrDefault();
        }
    }

    internal static class CoreDefs
    {
        public static T Load<T>(T def) where T : Def
        {
            DefDatabase<T>.Add(def);
            return def;
        }
    }

    public static class PawnKindDefOf
    {
        public static PawnKindDef SpaceRefugee = CoreDefs.Load(new PawnKindDef { defName = "SpaceRefugee" });
    }

    public static class PawnRelationDefOf
    {
        public static PawnRelationDef Parent = CoreDefs.Load(new PawnRelationDef { defName = "Parent" });
    }

    public static class PreceptDefOf
    {
        public static PreceptDef ChildBirth = CoreDefs.Load(new PreceptDef { defName = "ChildBirth" });
    }

    public static class RitualOutcomeEffectDefOf
    {
        public static RitualOutcomeEffectDef ChildBirth = CoreDefs.Load(new RitualOutcomeEffectDef
        {
            defName = "ChildBirth",
            outcomeChances =
            {
                new RitualOutcomePossibility { label = "difficult", minQuality = 0f },
                new RitualOutcomePossibility { label = "healthy", minQuality = 0.5f }
            }
        });
    }

    public class DirectPawnRelation
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
    }

    public class Pawn_RelationsTracker
    {
        public readonly List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();

        public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = otherPawn });
        }
    }

    public class Precept
    {
        public PreceptDef def;
    }

    public class Precept_Ritual : Precept
    {
    }

    public class Ideo
    {
        public List<Precept> precepts = new List<Precept>();

        public Precept GetPrecept(PreceptDef def) => precepts.FirstOrDefault(p => p.def == def);
    }

    public class FactionIdeosTracker
    {
        public Ideo PrimaryIdeo;
    }

    public class Faction
    {
        // The player's faction of the running game; null while no game runs.
        public static Faction OfPlayer;

        public FactionIdeosTracker ideos = new FactionIdeosTracker();
    }

    public class LordJob_Ritual
    {
    }

    public class RitualRoleAssignments
    {
    }

    public static class PregnancyUtility
    {
        // Makes the baby of the mother's kind and faction with the given genes, and puts it near the
        // birther when that stands on a map.
        public static Thing ApplyBirthOutcome(RitualOutcomePossibility outcome, float quality, Precept_Ritual ritual,
            List<GeneDef> genes, Pawn geneticMother, Thing birtherThing, Pawn father = null, Pawn doctor = null,
            LordJob_Ritual lordJobRitual = null, RitualRoleAssignments assignments = null, bool preventLetter = false)
        {
            var baby = PawnGenerator.GeneratePawn(kind: geneticMother?.kindDef, faction: geneticMother?.Faction);
            foreach (var gene in genes ?? new List<GeneDef>())
                baby.genes.AddGene(gene, false);
            if (birtherThing?.Map != null)
                GenPlace.TryPlaceThing(baby, birtherThing.Position, birtherThing.Map, ThingPlaceMode.Near);
            return baby;
        }
    }
}

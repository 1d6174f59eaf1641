using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;
using RimWorld;

namespace Genes40kCompat
{
    public static class SafeGeneAdder
    {
        // Automatically collect gene defs that match the special gene name pattern
        // Excludes two pawn-specific genes.
        private static List<GeneDef> GetCandidateSpecialGenes()
        {
            // The prefix test ignores case, but the two exclusions are exact, case-sensitive
            // matches, so a differently cased spelling of either name still qualifies.
            var candidates = DefDatabase<GeneDef>.AllDefs.Where(d => !string.IsNullOrEmpty(d.defName)
                                                                    && d.defName.StartsWith("BEWH_PrimarchSpecificGene", StringComparison.OrdinalIgnoreCase)
                                                                    && d.defName != "BEWH_PrimarchSpecificGeneII"
                                                                    && d.defName != "BEWH_PrimarchSpecificGeneXI")
                                           .ToList();

            // Only the first 20 names go into the log, while the count covers every candidate.
            Log.Message(string.Format("[SafeGeneAdder] Candidate special genes found: {0} (names: {1})", candidates.Count, string.Join(", ", candidates.Select(g => g.defName).Take(20))));
            return candidates;
        }

        // Add genes embedded in embryo + defaults, then a random special gene, and clean up duplicates.
        public static void AddGenesSafely(Pawn pawn, IEnumerable<GeneDef> embryoGenes)
        {
            if (pawn == null) return;

            // Ensure pawn.genes exists
            if (pawn.genes == null)
            {
                // The field is set by reflection when it is null. If no such field exists, nothing
                // happens and the null check below ends the method.
                var field = typeof(Pawn).GetField("genes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) field.SetValue(pawn, new Pawn_GeneTracker(pawn));
            }

            var tracker = pawn.genes;
            if (tracker == null)
            {
                Log.Warning("[SafeGeneAdder] pawn.genes still null for " + pawn.Name);
                return;
            }

            // Add genes from the embryo (if any)
            if (embryoGenes != null)
            {
                foreach (var gd in embryoGenes)
                {
                    if (gd == null) continue;
                    // Checking before adding means a def listed twice in embryoGenes, or already
                    // on the pawn, is added only once.
                    if (!HasGeneAnywhere(tracker, gd))
                    {
                        // Passing false adds the gene as an endogene, not a xenogene.
                        TryAddGene(tracker, gd, false);
                        Log.Message($"[SafeGeneAdder] Added embryo gene {gd.defName} to {pawn.Name}");
                    }
                }
            }

            // Add default Genes40k primarch-specific genes if missing
            var defaults = GetDefaultPrimarchGenes();
            foreach (var gd in defaults)
            {
                if (gd == null) continue;
                if (!HasGeneAnywhere(tracker, gd))
                {
                    TryAddGene(tracker, gd, false);
                    Log.Message($"[SafeGeneAdder] Added default Genes40k gene {gd.defName} to {pawn.Name}");
                }
            }

            // Ensure one of the special primarch genes exists on the pawn.
            AddRandomSpecialGeneIfNone(tracker, pawn, embryoGenes);

            // After we finish adding genes, proactively remove duplicate xenogene entries
            // so the pawn doesn't end up with duplicate BEWH_HelixomeArray/xenogene entries.
            TryRemoveDuplicateXenogenes(tracker);

            // Ensure the pawn's xenotype is set to the game's BEWH_Primarch xenotype (best-effort).
            try
            {
                // This writes the private field directly and bypasses any setter. It runs after
                // duplicate removal, so it is also after the xenotype check inside
                // AddRandomSpecialGeneIfNone, which therefore sees the earlier xenotype.
                var xfield = tracker.GetType().GetField("xenotype", BindingFlags.NonPublic | BindingFlags.Instance);
                if (xfield != null)
                {
                    // If no BEWH_Primarch xenotype is loaded, the pawn keeps its current xenotype.
                    var primarch = DefDatabase<XenotypeDef>.GetNamedSilentFail("BEWH_Primarch");
                    if (primarch != null)
                    {
                        xfield.SetValue(tracker, primarch);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[SafeGeneAdder] set xenotype failed: " + ex.Message);
            }

            // Handle gender restriction: make the pawn male if female births are disabled
            try
            {
                // This defaults to true, so if any reflection step fails or finds nothing, the
                // gender is left alone.
                bool femalesAllowed = true;
                try
                {
                    // The type is looked up by name, so there is no compile-time dependency. It is
                    // null when that assembly is not loaded.
                    var utilsType = AccessTools.TypeByName("Genes40k.Genes40kUtils");
                    if (utilsType != null)
                    {
                        var msField = utilsType.GetField("ModSettings", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (msField != null)
                        {
                            // A null target is used because the field is static.
                            var msObj = msField.GetValue(null);
                            if (msObj != null)
                            {
                                var fldAllow = msObj.GetType().GetField("allowFemalePrimarchBirths", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                if (fldAllow != null)
                                {
                                    // If the value is not a bool, the cast throws. The empty catch
                                    // then leaves femalesAllowed true.
                                    femalesAllowed = (bool)fldAllow.GetValue(msObj);
                                }
                            }
                        }
                    }
                }
                catch { }

                // This only ever forces male. It never sets female.
                if (!femalesAllowed)
                {
                    // enforce male-only as a best-effort
                    pawn.gender = Gender.Male;
                }
            }
            catch
            {
                // ignore if anything fails
            }
        }

        // Try to add the gene using the tracker method
        private static void TryAddGene(Pawn_GeneTracker tracker, GeneDef gd, bool xenogene)
        {
            try
            {
                tracker.AddGene(gd, xenogene);
            }
            catch (Exception ex)
            {
                Log.Warning($"[SafeGeneAdder] AddGene failed for {gd.defName}: {ex.Message}");
            }
        }

        // Check if tracker already contains either an active gene or the gene present anywhere (active or inactive).
        private static bool HasGeneAnywhere(Pawn_GeneTracker tracker, GeneDef gd)
        {
            // A null tracker or def reports false, so callers go on to try adding.
            if (tracker == null || gd == null) return false;
            try
            {
                // HasActiveGene misses genes that are present but inactive, so a false result
                // falls through to the full scan below.
                if (tracker.HasActiveGene(gd)) return true;
            }
            catch { }

            // Every instance field and property that holds an enumerable is scanned. A match needs
            // the same GeneDef reference, and it does not matter whether the gene sits in the
            // endogene or xenogene list.
            var members = tracker.GetType().GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var m in members)
            {
                object value = null;
                Type valueType = null;
                if (m is FieldInfo f)
                {
                    valueType = f.FieldType;
                    // Members that throw on read count as empty instead of aborting the scan.
                    try { value = f.GetValue(tracker); } catch { value = null; }
                }
                else if (m is PropertyInfo p)
                {
                    valueType = p.PropertyType;
                    try { value = p.GetValue(tracker); } catch { value = null; }
                }
                if (value == null) continue;

                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(valueType))
                {
                    if (value is System.Collections.IEnumerable enumerable)
                    {
                        foreach (var item in enumerable)
                        {
                            if (item is Gene g && g.def == gd) return true;
                        }
                    }
                }
            }

            return false;
        }

        // If the pawn appears to be a primarch (either because embryoGenes or tracker markers indicate it)
        // and none of the special genes are present yet, add one random special gene.
        private static void AddRandomSpecialGeneIfNone(Pawn_GeneTracker tracker, Pawn pawn, IEnumerable<GeneDef> embryoGenes)
        {
            try
            {
                if (pawn == null || tracker == null) return;

                var candidates = GetCandidateSpecialGenes();
                if (candidates == null || candidates.Count == 0)
                {
                    Log.Message("[SafeGeneAdder] No candidate special genes available; skipping random special gene.");
                    return;
                }

                // Determine if embryo indicates a primarch
                bool embryoIndicatesPrimarch = false;
                if (embryoGenes != null)
                {
                    // This prefix also matches the BEWH_PrimarchSpecificGene names, so an embryo
                    // carrying only a special gene counts as a primarch.
                    embryoIndicatesPrimarch = embryoGenes.Any(g => g != null && !string.IsNullOrEmpty(g.defName) &&
                        g.defName.StartsWith("BEWH_Primarch", StringComparison.OrdinalIgnoreCase));
                }

                // Check whether tracker has the BEWH_Primarch marker gene or xenotype
                bool pawnHasPrimarchMarker = false;
                // When no gene def by this name exists, the check falls through to the xenotype
                // test.
                var markerDef = DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_Primarch");
                if (markerDef != null)
                {
                    try
                    {
                        pawnHasPrimarchMarker = tracker.HasActiveGene(markerDef);
                    }
                    catch { pawnHasPrimarchMarker = false; }
                }

                if (!pawnHasPrimarchMarker)
                {
                    try
                    {
                        var xfield = tracker.GetType().GetField("xenotype", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (xfield != null)
                        {
                            var xval = xfield.GetValue(tracker) as XenotypeDef;
                            if (xval != null && xval.defName != null && xval.defName.StartsWith("BEWH_Primarch", StringComparison.OrdinalIgnoreCase))
                            {
                                pawnHasPrimarchMarker = true;
                            }
                        }
                    }
                    catch { }
                }

                // If pawn or embryo indicates primarch, allow the addition
                bool pawnLooksLikePrimarch = embryoIndicatesPrimarch || pawnHasPrimarchMarker;

                // Also check if pawn already contains any of the specified default primarch genes (defensive)
                var defaultPrimarchDefs = GetDefaultPrimarchGenes().Where(g => g != null);
                // AddGenesSafely adds the default genes before this call, so this is true whenever
                // a default gene was added there.
                bool pawnContainsDefaultPrimarch = defaultPrimarchDefs.Any(gd => HasGeneAnywhere(tracker, gd));

                // Allow addition if pawn looks like a primarch or appears to contain default primarch genes
                bool allowAdd = pawnLooksLikePrimarch || pawnContainsDefaultPrimarch;

                Log.Message($"[SafeGeneAdder] AddRandomSpecial: embryoIndicatesPrimarch={embryoIndicatesPrimarch}, pawnHasPrimarchMarker={pawnHasPrimarchMarker}, pawnContainsDefaultPrimarch={pawnContainsDefaultPrimarch}, allowAdd={allowAdd}");

                if (!allowAdd) return;

                // If one of the candidate special genes already present, skip
                foreach (var gd in candidates)
                {
                    if (gd == null) continue;
                    // Any candidate already present, including one that came from the embryo,
                    // blocks the random pick. As a result, this method adds at most one special
                    // gene.
                    if (HasGeneAnywhere(tracker, gd))
                    {
                        Log.Message($"[SafeGeneAdder] Pawn already has special candidate {gd.defName}; skipping random add.");
                        return;
                    }
                }

                // Pick one at random and add it
                var pick = candidates.RandomElement();
                // The list was checked to be non-empty above, so RandomElement has something to
                // pick from.
                if (pick != null)
                {
                    TryAddGene(tracker, pick, false);
                    Log.Message($"[SafeGeneAdder] Randomly added special gene {pick.defName} to {pawn.Name}");
                }
            }
            catch (Exception ex)
            {
                Log.Error("[SafeGeneAdder] AddRandomSpecialGeneIfNone exception: " + ex);
            }
        }

        // Remove duplicate xenogene entries (same gene appearing in both xenogenes list and genes list).
        // Uses reflection to access internal fields so we don't need direct compile-time access to these private lists.
        private static void TryRemoveDuplicateXenogenes(Pawn_GeneTracker tracker)
        {
            try
            {
                if (tracker == null) return;

                var fields = tracker.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                FieldInfo xenoField = null;
                foreach (var f in fields)
                {
                    // The first Gene-typed generic field whose lowercased name contains one of
                    // these words is taken as the xeno list. The field order comes from
                    // reflection.
                    if (f.FieldType.IsGenericType && f.FieldType.GetGenericArguments().FirstOrDefault() == typeof(Gene))
                    {
                        var name = f.Name.ToLower();
                        if (name.Contains("xeno") || name.Contains("xenogene") || name.Contains("alien"))
                        {
                            xenoField = f;
                            break;
                        }
                    }
                }

                if (xenoField == null)
                {
                    // no xeno field found (or it doesn't exist) — nothing to do
                    return;
                }

                var xenoEnumerable = xenoField.GetValue(tracker) as System.Collections.IEnumerable;
                if (xenoEnumerable == null)
                {
                    return;
                }

                // Collect defs from the other gene lists
                var otherDefs = new HashSet<GeneDef>();
                foreach (var f in fields)
                {
                    if (f != xenoField && f.FieldType.IsGenericType && f.FieldType.GetGenericArguments().FirstOrDefault() == typeof(Gene))
                    {
                        var val = f.GetValue(tracker) as System.Collections.IEnumerable;
                        if (val == null) continue;
                        foreach (var item in val)
                        {
                            // Defs are gathered into a HashSet, so a def found in several lists is
                            // stored once.
                            if (item is Gene g) otherDefs.Add(g.def);
                        }
                    }
                }

                // Build duplicates list (candidates to remove)
                var duplicates = new List<Gene>();
                foreach (var item in xenoEnumerable)
                {
                    if (item is Gene xg)
                    {
                        // Genes are matched by def, not by instance.
                        if (otherDefs.Contains(xg.def)) duplicates.Add(xg);
                    }
                }

                // Try to call RemoveGene for each duplicate
                var removeMethod = tracker.GetType().GetMethod("RemoveGene", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Without a RemoveGene method, every collected duplicate stays in place.
                if (removeMethod != null)
                {
                    // The duplicates were collected into a separate list first, so removing them
                    // does not modify the collection being enumerated.
                    foreach (var dup in duplicates)
                    {
                        try
                        {
                            // A failure removing one gene is swallowed, so the remaining
                            // duplicates are still attempted.
                            removeMethod.Invoke(tracker, new object[] { dup });
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[SafeGeneAdder] TryRemoveDuplicateXenogenes failed: " + ex.Message);
            }
        }

        private static IEnumerable<GeneDef> GetDefaultPrimarchGenes()
        {
            // Defs that are not loaded return null and are filtered out, so callers get only the
            // genes that exist, possibly none.
            return new[]
            {
                DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_ImmortisGland"),
                DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_TempestusOcularium"),
                DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_ThalaxCortex"),
                DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_HelixomeArray"),
                DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_VermillionCache"),
                DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_CelerityNexus"),
                DefDatabase<GeneDef>.GetNamedSilentFail("BEWH_HyperionMuscleStrands")
            }.Where(x => x != null);
        }
    }
}

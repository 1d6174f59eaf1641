/*
 * Makes two birth paths in RimWorld tolerant of failures through Harmony patches that are applied
 * once at game startup. The first class adds a finalizer to PregnancyUtility.ApplyBirthOutcome
 * that swallows only NullReferenceExceptions and lets every other exception through. The second
 * class puts a prefix on the vat type's EmbryoBirth that builds the child itself. The prefix reads
 * the embryo's genes and parents by reflection and tries ApplyBirthOutcome first, falling back to
 * a plain generated pawn. It then links the mother, empties the vat's embryo slot and skips the
 * vat's own method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace Genes40kCompat
{
    // Safety patches: ApplyBirthOutcome + EmbryoBirth
    [StaticConstructorOnStartup]
    public static class ApplyBirthOutcomeSafetyPatch
    {
        /// <summary>
        /// Runs once at startup because of StaticConstructorOnStartup; any failure is logged so
        /// game loading continues.
        /// </summary>
        static ApplyBirthOutcomeSafetyPatch()
        {
            try
            {
                // This Harmony ID differs from the one used by the embryo patch, so each patch set
                // is registered under its own owner.
                var harmony = new Harmony("com.yourname.genes40kcompat.applybirthsafety");

                MethodInfo mi = null;
                try
                {
                    // TypeByName returns null when a type is absent, and object then stands in for
                    // it; the exact-signature lookup then finds nothing, so the name-only lookup
                    // below is used instead.
                    var outcomeType = AccessTools.TypeByName("RimWorld.RitualOutcomePossibility");
                    var lordJobType = AccessTools.TypeByName("RimWorld.LordJob_Ritual");
                    var roleAssignmentsType = AccessTools.TypeByName("RimWorld.RitualRoleAssignments");
                    mi = AccessTools.Method(typeof(PregnancyUtility), "ApplyBirthOutcome",
                        new Type[]
                        {
                            outcomeType ?? typeof(object),
                            typeof(float),
                            typeof(Precept_Ritual),
                            typeof(List<GeneDef>),
                            typeof(Pawn),
                            typeof(Thing),
                            typeof(Pawn),
                            typeof(Pawn),
                            lordJobType ?? typeof(object),
                            roleAssignmentsType ?? typeof(object),
                            typeof(bool)
                        });
                }
                catch
                {
                    // A failed exact lookup is treated the same as "not found".
                    mi = null;
                }

                // Name-only lookup, used when the exact signature did not match.
                if (mi == null)
                    mi = AccessTools.Method(typeof(PregnancyUtility), "ApplyBirthOutcome");

                // Without a target method there is nothing to patch; only a warning is logged.
                if (mi == null)
                {
                    Log.Warning("[Genes40kCompat] Could not find PregnancyUtility.ApplyBirthOutcome to patch.");
                    return;
                }

                // The finalizer is looked up as a public static method of this class, which
                // matches its declaration below.
                var finalizer = new HarmonyMethod(typeof(ApplyBirthOutcomeSafetyPatch).GetMethod(
                    nameof(ApplyBirthOutcomeFinalizer), BindingFlags.Static | BindingFlags.Public));

                // Only a finalizer is attached, so the method's own behaviour is unchanged; the
                // finalizer only decides what happens to an exception it throws.
                harmony.Patch(mi, finalizer: finalizer);

                Log.Message("[Genes40kCompat] Patched PregnancyUtility.ApplyBirthOutcome with safety finalizer.");
            }
            catch (Exception e)
            {
                Log.Error("[Genes40kCompat] Failed to patch ApplyBirthOutcome: " + e);
            }
        }

        /// <summary>
        /// Harmony passes in whatever the patched method threw. Returning null swallows it and
        /// returning it rethrows it. Example: a NullReferenceException returns null and the birth
        /// continues, while an InvalidOperationException is returned and still propagates.
        /// </summary>
        public static Exception ApplyBirthOutcomeFinalizer(Exception __exception)
        {
            try
            {
                if (__exception == null)
                    return null;

                // The is-check also matches any subclass of NullReferenceException.
                if (__exception is NullReferenceException)
                {
                    Log.Warning("[Genes40kCompat] Caught NullReferenceException thrown during ApplyBirthOutcome " +
                                "(likely a Genes40k postfix). Suppressing to avoid crash. Exception: " + __exception.Message);
                    return null;
                }

                return __exception;
            }
            catch (Exception inner)
            {
                Log.Error("[Genes40kCompat] Finalizer encountered exception: " + inner);
                // If logging itself fails, the original exception is still returned and rethrown
                // rather than lost.
                return __exception;
            }
        }
    }

    // EmbryoBirth safety: suppress vanilla spawn, create pawn manually
    [StaticConstructorOnStartup]
    public static class EmbryoBirthCompat
    {
        /// <summary>
        /// Also runs once at startup; if the vat type or its method is missing, the patch is
        /// skipped and only a warning is logged.
        /// </summary>
        static EmbryoBirthCompat()
        {
            try
            {
                var harmony = new Harmony("com.yourname.genes40kcompat.embryobirth");

                // The vat type is found by name, so this code loads even when the assembly that
                // defines it is absent.
                Type vatType = AccessTools.TypeByName("Genes40k.Building_PrimarchGrowthVat");
                if (vatType == null)
                {
                    Log.Warning("[Genes40kCompat] Genes40k.Building_PrimarchGrowthVat not found; EmbryoBirth patch skipped.");
                    return;
                }

                MethodInfo embryoBirthMethod = AccessTools.Method(vatType, "EmbryoBirth");
                if (embryoBirthMethod == null)
                {
                    Log.Warning("[Genes40kCompat] EmbryoBirth method not found on vat type; patch skipped.");
                    return;
                }

                HarmonyMethod prefix = new HarmonyMethod(typeof(EmbryoBirthCompat).GetMethod(nameof(EmbryoBirthPrefix), BindingFlags.Static | BindingFlags.Public));
                // Only a prefix is added; its bool return value controls whether the vat's own
                // EmbryoBirth runs.
                harmony.Patch(embryoBirthMethod, prefix: prefix);

                Log.Message("[Genes40kCompat] EmbryoBirth patch applied successfully.");
            }
            catch (Exception e)
            {
                Log.Error("[Genes40kCompat] Failed to patch EmbryoBirth: " + e);
            }
        }

        /// <summary>
        /// Returning false skips the vat's EmbryoBirth, and returning true lets it run. Both the
        /// success path and the null-pawn path return false; only an exception reaching the outer
        /// catch hands control back to the original method.
        /// </summary>
        public static bool EmbryoBirthPrefix(object __instance)
        {
            try
            {
                var fallback = SafeSpawnFallback(__instance);
                if (fallback == null)
                {
                    Log.Warning("[Genes40kCompat] SafeSpawnFallback returned null pawn. Skipping embryo birth.");
                    // No pawn is made here and the original is still skipped, so the embryo stays
                    // in the vat.
                    return false;
                }

                // Assign mother relation safely if present
                try
                {
                    // GetMemberValue checks for a property before a field of this name.
                    var embryo = GetMemberValue(__instance, "containedEmbryo");

                    if (embryo != null)
                    {
                        // Same property-then-field order as GetMemberValue, with non-public
                        // members included.
                        var motherProp = embryo.GetType().GetProperty("Mother", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        Pawn mother = null;
                        if (motherProp != null)
                            mother = motherProp.GetValue(embryo) as Pawn;
                        else
                        {
                            var motherField = embryo.GetType().GetField("Mother", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (motherField != null)
                                mother = motherField.GetValue(embryo) as Pawn;
                        }

                        // Only a real Pawn gets the Parent relation; a missing mother leaves the
                        // pawn without one.
                        if (mother != null)
                            fallback.relations.AddDirectRelation(PawnRelationDefOf.Parent, mother);

                        // The vat's own EmbryoBirth, skipped below, would have emptied the vat.
                        AccessTools.Field(__instance.GetType(), "containedEmbryo")?.SetValue(__instance, null);
                    }
                }
                catch (Exception ex)
                {
                    // A failure here does not undo the spawned pawn, and the method still returns
                    // false.
                    Log.Warning("[Genes40kCompat] Setting mother relation failed: " + ex);
                }

                // Reached after the mother step whether it worked or not.
                Log.Message($"[Genes40kCompat] Spawned pawn {fallback.Name} with inherited or default genes.");
                return false; // prevent original EmbryoBirth from running
            }
            catch (Exception e)
            {
                Log.Error("[Genes40kCompat] EmbryoBirthPrefix failed: " + e);
                return true;
            }
        }

        /// <summary>
        /// Builds the child in two stages. It first tries ApplyBirthOutcome with the embryo's genes
        /// and parents, then generates a plain pawn. It returns null only when the vat is null or
        /// an exception escapes.
        /// </summary>
        private static Pawn SafeSpawnFallback(object vatObj)
        {
            if (vatObj == null)
            {
                Log.Warning("[SafeSpawnFallback] __instance is null.");
                return null;
            }

            try
            {
                object embryo = null;

                // Try get containedEmbryo from instance
                var fieldInfo = vatObj.GetType().GetField("containedEmbryo",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Here a field is preferred over a property, the reverse of GetMemberValue's
                // order.
                var propInfo = vatObj.GetType().GetProperty("containedEmbryo",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (fieldInfo != null)
                    embryo = fieldInfo.GetValue(vatObj);
                else if (propInfo != null)
                    embryo = propInfo.GetValue(vatObj);

                // Stays empty when there is no embryo, so a generated fallback pawn then receives
                // no extra genes.
                var birthGenes = new List<GeneDef>();
                Pawn mother = null;
                Pawn father = null;

                if (embryo != null)
                {
                    // The father-side gene set is read as "birthGenes" first and as "BirthGenes"
                    // only if the first gives null.
                    var primarchGenesObj = GetMemberValue(embryo, "PrimarchGenes");
                    var birthGenesObj = GetMemberValue(embryo, "birthGenes") ??
                                        GetMemberValue(embryo, "BirthGenes");

                    // A missing member, or one without a GenesListForReading property, becomes an
                    // empty sequence so AddRange below never sees null.
                    var primarchGenes = GetGenesListForReading(primarchGenesObj) ?? Enumerable.Empty<GeneDef>();
                    var fatherGenes = GetGenesListForReading(birthGenesObj) ?? Enumerable.Empty<GeneDef>();

                    // The lists are joined primarch genes first, with duplicates kept. Example:
                    // [A, B] and [B, C] give [A, B, B, C].
                    birthGenes.AddRange(primarchGenes);
                    birthGenes.AddRange(fatherGenes);

                    mother = GetMemberValue(embryo, "Mother") as Pawn;
                    father = GetMemberValue(embryo, "Father") as Pawn;
                }

                // Prefer to use RimWorld.PregnancyUtility.ApplyBirthOutcome when possible
                if (embryo != null)
                {
                    // This block runs only with an embryo; any exception inside it drops through
                    // to the generator fallback.
                    try
                    {
                        Precept_Ritual childBirthPrecept = null;
                        try
                        {
                            // Any missing link in the chain gives null; a null precept is still
                            // passed on to ApplyBirthOutcome.
                            childBirthPrecept = Faction.OfPlayer?.ideos?.PrimaryIdeo?.GetPrecept(PreceptDefOf.ChildBirth) as Precept_Ritual;
                        }
                        catch { }

                        // The child-birth outcome worker is asked for an outcome possibility to
                        // feed into ApplyBirthOutcome.
                        object childBirthEffect = RitualOutcomeEffectDefOf.ChildBirth.GetInstance();
                        MethodInfo getOutcomeMethod = childBirthEffect?.GetType().GetMethod("GetOutcome",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                        object outcomeObj = null;
                        if (getOutcomeMethod != null)
                        {
                            // Tries a two-argument call first, then a one-argument call. A wrong
                            // argument count throws and is caught, and the next form is tried.
                            try { outcomeObj = getOutcomeMethod.Invoke(childBirthEffect, new object[] { 100f, null }); }
                            catch
                            {
                                try { outcomeObj = getOutcomeMethod.Invoke(childBirthEffect, new object[] { 100f }); }
                                catch { outcomeObj = null; }
                            }
                        }

                        // The as-cast turns any other result type into null, which sends control
                        // to the warning branch.
                        var outcome = outcomeObj as RitualOutcomePossibility;

                        if (outcome != null)
                        {
                            // The vat is passed as the birth location Thing alongside the mother
                            // and father; the remaining optional arguments are null and the final
                            // flag is false.
                            var result = PregnancyUtility.ApplyBirthOutcome(outcome, 100f, childBirthPrecept, birthGenes, mother, vatObj as Thing, father, null, null, null, false);
                            if (result is Pawn madePawn)
                            {
                                // Ensure genes added safely and placed on map
                                SafeGeneAdder.AddGenesSafely(madePawn, birthGenes);

                                // The pawn is placed next to the vat only if ApplyBirthOutcome
                                // left it unspawned and the vat is on a map; otherwise it stays
                                // unspawned.
                                if (madePawn.Map == null || !madePawn.Spawned)
                                {
                                    var thingInstance = vatObj as Thing;
                                    if (thingInstance != null && thingInstance.Map != null)
                                    {
                                        GenPlace.TryPlaceThing(madePawn, thingInstance.Position, thingInstance.Map, ThingPlaceMode.Near);
                                    }
                                }

                                // Vat cleanup runs only on this path, not after the generator
                                // fallback.
                                CleanupVatReferences(vatObj);
                                return madePawn;
                            }
                            else
                            {
                                // Falls through to the generator below.
                                Log.Warning("[SafeSpawnFallback] ApplyBirthOutcome returned null or non-Pawn; falling back to generator.");
                            }
                        }
                        else
                        {
                            Log.Warning("[SafeSpawnFallback] Could not obtain RitualOutcomePossibility from childWorker.GetOutcome()");
                        }
                    }
                    catch (Exception e)
                    {
                        // ApplyBirthOutcome is also patched by the finalizer above, so only
                        // exceptions it rethrows land here.
                        Log.Warning("[SafeSpawnFallback] ApplyBirthOutcome failed: " + e);
                        // fall through to manual generator fallback
                    }
                }

                // If we reached here, ApplyBirthOutcome couldn't be used or returned unexpected; fallback to generating a simple refugee with genes merged
                Pawn generatedPawn = PawnGenerator.GeneratePawn(
                    kind: PawnKindDefOf.SpaceRefugee,
                    faction: null
                );

                // The pawn generated above has no faction. An empty gene list is passed as null
                // rather than as an empty list.
                SafeGeneAdder.AddGenesSafely(generatedPawn, birthGenes.Any() ? birthGenes : null);

                var thing = vatObj as Thing;
                // Placement happens only when the vat is a Thing on a map; otherwise the pawn is
                // returned unspawned.
                if (thing != null && thing.Map != null && !generatedPawn.Spawned)
                {
                    GenPlace.TryPlaceThing(generatedPawn, thing.Position, thing.Map, ThingPlaceMode.Near);
                }

                Log.Message("[SafeSpawnFallback] Spawned fallback pawn with genes.");
                return generatedPawn;
            }
            catch (Exception e)
            {
                Log.Error("[SafeSpawnFallback] Unexpected failure: " + e);
                // A null result makes the prefix skip the birth entirely.
                return null;
            }
        }

        // ---------- Helpers ----------

        private static object GetMemberValue(object obj, string name)
        {
            // Null or empty input, or a name that matches neither a property nor a field, gives
            // null rather than throwing.
            if (obj == null || string.IsNullOrEmpty(name)) return null;
            var t = obj.GetType();
            var prop = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop != null) return prop.GetValue(obj);
            var field = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) return field.GetValue(obj);
            return null;
        }

        private static IEnumerable<GeneDef> GetGenesListForReading(object genesObj)
        {
            if (genesObj == null) return null;
            // Cast is lazy, so an element that is not a GeneDef only throws when the caller
            // enumerates the sequence. In SafeSpawnFallback that happens inside its try block.
            var prop = genesObj.GetType().GetProperty("GenesListForReading", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop != null)
            {
                var val = prop.GetValue(genesObj) as IEnumerable;
                if (val != null) return val.Cast<GeneDef>();
            }
            return null;
        }

        private static void CleanupVatReferences(object vatObj)
        {
            if (vatObj == null) return;
            try
            {
                var t = vatObj.GetType();
                // A member is chosen if its lowercased name contains any keyword. Example:
                // "containedEmbryo" becomes "containedembryo" and matches on "contained".
                var keywords = new[] { "contained", "matrix", "embryo", "seed", "vat", "containedthing" };

                // Fields first
                var fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (var f in fields)
                {
                    if (string.IsNullOrEmpty(f.Name)) continue;
                    var lname = f.Name.ToLower();
                    if (!keywords.Any(k => lname.Contains(k))) continue;

                    object val = null;
                    try { val = f.GetValue(vatObj); } catch { val = null; }
                    // Unreadable or null members are skipped.
                    if (val == null) continue;

                    // If it's a Thing/Pawn directly, check destroyed
                    if (val is Thing tVal)
                    {
                        // Only destroyed Things are cleared; live references stay in place.
                        if (tVal.Destroyed)
                        {
                            try { f.SetValue(vatObj, null); Log.Message($"[Genes40kCompat] Cleanup: cleared destroyed field {f.Name} on {t.Name} (was {tVal.LabelCap})."); }
                            catch (Exception ex) { Log.Warning($"[Genes40kCompat] Cleanup failed to clear field {f.Name}: {ex.Message}"); }
                        }
                    }
                    else if (val is Pawn p)
                    {
                        if (p.Destroyed)
                        {
                            try { f.SetValue(vatObj, null); Log.Message($"[Genes40kCompat] Cleanup: cleared destroyed pawn field {f.Name} on {t.Name} (was {p.Name})."); }
                            catch (Exception ex) { Log.Warning($"[Genes40kCompat] Cleanup failed to clear field {f.Name}: {ex.Message}"); }
                        }
                    }
                    else if (val is IEnumerable ie)
                    {
                        // If it's a list containing destroyed Things or Pawns, remove those entries
                        var fieldType = f.FieldType;
                        // Only generic collections whose first type argument is exactly Thing or
                        // Pawn are pruned, and only if they also implement IList.
                        if (fieldType.IsGenericType)
                        {
                            var elementType = fieldType.GetGenericArguments().FirstOrDefault();
                            if (elementType == typeof(Thing) || elementType == typeof(Pawn))
                            {
                                try
                                {
                                    var list = val as IList;
                                    if (list != null)
                                    {
                                        // Destroyed items are collected first and removed
                                        // afterwards, because removing during the foreach would
                                        // invalidate the list's enumerator.
                                        var toRemove = new List<object>();
                                        foreach (var item in list)
                                        {
                                            if (item is Thing ti && ti.Destroyed) toRemove.Add(item);
                                            else if (item is Pawn pi && pi.Destroyed) toRemove.Add(item);
                                        }
                                        foreach (var destroyed in toRemove) list.Remove(destroyed);
                                        if (toRemove.Count > 0) Log.Message($"[Genes40kCompat] Cleanup: removed {toRemove.Count} destroyed items from list field {f.Name} on {t.Name}.");
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }

                // Properties next
                var props = t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (var pInfo in props)
                {
                    // Read-only properties are skipped because they cannot be set to null.
                    if (!pInfo.CanWrite) continue;
                    var lname = pInfo.Name.ToLower();
                    if (!keywords.Any(k => lname.Contains(k))) continue;

                    object val = null;
                    try { val = pInfo.GetValue(vatObj); } catch { val = null; }
                    if (val == null) continue;

                    if (val is Thing tVal)
                    {
                        if (tVal.Destroyed)
                        {
                            try { pInfo.SetValue(vatObj, null); Log.Message($"[Genes40kCompat] Cleanup: cleared destroyed property {pInfo.Name} on {t.Name} (was {tVal.LabelCap})."); }
                            catch (Exception ex) { Log.Warning($"[Genes40kCompat] Cleanup failed to clear prop {pInfo.Name}: {ex.Message}"); }
                        }
                    }
                    else if (val is Pawn p)
                    {
                        if (p.Destroyed)
                        {
                            try { pInfo.SetValue(vatObj, null); Log.Message($"[Genes40kCompat] Cleanup: cleared destroyed property {pInfo.Name} on {t.Name} (was {p.Name})."); }
                            catch (Exception ex) { Log.Warning($"[Genes40kCompat] Cleanup failed to clear prop {pInfo.Name}: {ex.Message}"); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error during cleanup is logged as a warning, so the caller still returns the
                // new pawn.
                Log.Warning("[Genes40kCompat] CleanupVatReferences exception: " + ex);
            }
        }
    }
}

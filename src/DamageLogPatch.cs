/*
 * Turns damage the player deals into floating damage numbers by hooking the game's
 * Unit.ReceiveDamage and Unit.CreateDamageLog through Harmony. Each ReceiveDamage call reserves an
 * empty slot on a stack indexed by _depth. The CreateDamageLog postfix runs inside that call,
 * filters the log entry and fills the innermost slot. The ReceiveDamage postfix then pops the slot
 * and passes it to DamageNumberManager only when the game reports the damage as applied, and the
 * finalizer unwinds slots if the call throws. Hits that arrive as ResolvedHit skip the stack and
 * are registered at once through ShowResolvedHit with the same target and amount filters.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.HitboxColliders;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SulfurDamageNumbersMod
{
    internal static class DamageLogPatch {
        /// <summary>
        /// Set only after both patches are installed, so Apply runs once until Reset clears it.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Number of ReceiveDamage calls currently running, and the index one past the innermost
        /// slot in PendingStack.
        /// </summary>
        private static int _depth;
        /// <summary>
        /// Shared by both registration paths; it is pre-incremented, so the first hit gets sequence
        /// 1.
        /// </summary>
        private static int _nextSequence;
        /// <summary>
        /// Slot i holds the hit logged during the ReceiveDamage at nesting level i. The list only
        /// grows (except on Reset), and slots at or past _depth are reused.
        /// </summary>
        private static readonly List<PendingHit> PendingStack = new List<PendingHit>();

        /// <summary>
        /// The default value has HasHit false, which marks a slot where no accepted log was
        /// written.
        /// </summary>
        private struct PendingHit {
            public bool HasHit;
            public Unit Target;
            public DamageSourceData Source;
            public float Amount;
            public float Multiplier;
            public float Bonus;
            public int Sequence;
        }

        public static void Apply(Harmony harmony) {
            if (_applied) {
                return;
            }
            // Both methods are looked up by exact signature. If either is missing, nothing is
            // patched and _applied stays false, so a later Apply tries again.
            MethodBase createLog = FindCreateDamageLog();
            MethodBase receiveDamage = FindReceiveDamage();
            if (createLog == null || receiveDamage == null) {
                // When both are missing, only the CreateDamageLog signature is named.
                Plugin.Log.LogError("SULFUR Damage Numbers failed: " + ((createLog == null) ? "Unit.CreateDamageLog(float, float, DamageTypes, Hitmesh.Data, DamageSourceData)" : "Unit.ReceiveDamage(float, DamageSourceData, Hitmesh.Data, Vector3?)") + " was not found. No damage numbers will be shown.");
                return;
            }
            // The finalizer is needed because Harmony skips postfixes when the original throws;
            // without it _depth would stay raised and later logs would fill stale slots.
            harmony.Patch(receiveDamage, new HarmonyMethod(typeof(DamageLogPatch), "ReceiveDamagePrefix", null), new HarmonyMethod(typeof(DamageLogPatch), "ReceiveDamagePostfix", null), null, new HarmonyMethod(typeof(DamageLogPatch), "ReceiveDamageFinalizer", null));
            harmony.Patch(createLog, null, new HarmonyMethod(typeof(DamageLogPatch), "CreateDamageLogPostfix", null), null, null);
            _applied = true;
            Plugin.Log.LogInfo("SULFUR Damage Numbers patched Unit.ReceiveDamage and Unit.CreateDamageLog.");
        }

        /// <summary>
        /// Clears bookkeeping and integration state but does not remove the Harmony patches.
        /// </summary>
        public static void Reset() {
            _applied = false;
            PendingStack.Clear();
            _depth = 0;
            _nextSequence = 0;
            DamageNumbersIntegration.Reset();
        }

        /// <summary>
        /// Searches only methods declared on Unit itself and returns null when no overload matches
        /// the five parameter types.
        /// </summary>
        private static MethodBase FindCreateDamageLog() {
            return AccessTools.GetDeclaredMethods(typeof(Unit)).FirstOrDefault(m => {
                if (m.Name != "CreateDamageLog") {
                    return false;
                }
                ParameterInfo[] parameters = m.GetParameters();
                return parameters.Length == 5
                    && parameters[0].ParameterType == typeof(float)
                    && parameters[1].ParameterType == typeof(float)
                    && parameters[2].ParameterType == typeof(DamageTypes)
                    && parameters[3].ParameterType == typeof(Hitmesh.Data)
                    && parameters[4].ParameterType == typeof(DamageSourceData);
            });
        }

        private static MethodBase FindReceiveDamage() {
            return AccessTools.GetDeclaredMethods(typeof(Unit)).FirstOrDefault(m => {
                // The bool return type is required because the postfix reads __result as bool.
                if (m.Name != "ReceiveDamage" || m.ReturnType != typeof(bool)) {
                    return false;
                }
                ParameterInfo[] parameters = m.GetParameters();
                return parameters.Length == 4
                    && parameters[0].ParameterType == typeof(float)
                    && parameters[1].ParameterType == typeof(DamageSourceData)
                    && parameters[2].ParameterType == typeof(Hitmesh.Data)
                    && parameters[3].ParameterType == typeof(Vector3?);
            });
        }

        /// <summary>
        /// __state carries this call's slot index to its postfix and finalizer. Example: an outer
        /// call takes slot 0 and raises _depth to 1; a ReceiveDamage nested inside it takes slot 1
        /// and raises _depth to 2.
        /// </summary>
        private static void ReceiveDamagePrefix(out int __state) {
            __state = _depth;
            if (_depth == PendingStack.Count) {
                PendingStack.Add(default(PendingHit));
            } else {
                PendingStack[_depth] = default(PendingHit);
            }
            _depth++;
        }

        private static void ReceiveDamagePostfix(bool __result, int __state) {
            // Skips a slot that has already been released.
            if (__state < 0 || __state >= _depth) {
                return;
            }
            PendingHit hit = PendingStack[__state];
            PendingStack[__state] = default(PendingHit);
            // Restoring _depth to this call's index also drops any deeper slots that were never
            // popped.
            _depth = __state;
            if (!hit.HasHit) {
                return;
            }
            // A false result means the game did not apply the damage, so the logged number is
            // discarded.
            if (!__result) {
                if (Plugin.DebugLog.Value) {
                    Plugin.Log.LogInfo("[DamageNumbers] drop: the game did not apply the logged damage amount=" + hit.Amount + " target=" + SafeName(hit.Target));
                }
                return;
            }
            if (hit.Target == null) {
                return;
            }
            // The exception is caught so a display failure never propagates into the game's damage
            // handling.
            try {
                DamageNumberManager.RegisterDamage(
                    hit.Target,
                    hit.Source,
                    hit.Amount,
                    hit.Multiplier,
                    hit.Bonus,
                    hit.Sequence);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[DamageNumbers] ReceiveDamage postfix failed: " + ex);
            }
        }

        private static Exception ReceiveDamageFinalizer(Exception __exception, int __state) {
            // After a normal return the postfix has already set _depth to __state, so this only
            // acts when the original threw. Returning __exception unchanged lets the game's
            // exception continue.
            if (__state >= 0 && __state < _depth) {
                for (int i = __state; i < _depth; i++) {
                    PendingStack[i] = default(PendingHit);
                }
                _depth = __state;
            }
            return __exception;
        }

        /// <summary>
        /// __0, __3 and __4 are Harmony's positional names for the amount, the hit data and the
        /// source. The checks run in order: enabled, inside ReceiveDamage, not a remote hit,
        /// amount, target, then source.
        /// </summary>
        private static void CreateDamageLogPostfix(
            Unit __instance,
            float __0,
            Hitmesh.Data __3,
            DamageSourceData __4) {
            if (__instance == null || !Plugin.Enabled.Value) {
                return;
            }
            try {
                // With no ReceiveDamage running there is no slot to write into.
                if (_depth <= 0) {
                    if (Plugin.DebugLog.Value) {
                        Plugin.Log.LogInfo("[DamageNumbers] ignore damage log outside ReceiveDamage target=" + SafeName(__instance));
                    }
                    return;
                }
                if (DamageNumbersIntegration.IsResolvingRemoteHit) {
                    if (Plugin.DebugLog.Value) {
                        Plugin.Log.LogInfo("[DamageNumbers] reject source: another player's hit target=" + SafeName(__instance));
                    }
                    return;
                }
                float amount = __0;
                if (!IsShowableAmount(amount, __instance)) {
                    return;
                }
                string reason;
                if (!IsAllowedTarget(__instance, out reason)) {
                    if (Plugin.DebugLog.Value) {
                        Plugin.Log.LogInfo("[DamageNumbers] reject target: " + reason + " target=" + SafeName(__instance));
                    }
                    return;
                }
                if (!IsPlayerExecutedAttack(__4, out reason)) {
                    if (Plugin.DebugLog.Value) {
                        Plugin.Log.LogInfo("[DamageNumbers] reject source: " + reason + " target=" + SafeName(__instance) + " source=" + DescribeSource(__4));
                    }
                    return;
                }
                // A hit with no body part gets multiplier 0, and negative shape multipliers are
                // clamped to 0.
                float shapeMultiplier = (__3.shapeId.part == Parts.None)
                    ? 0f
                    : Mathf.Max(0f, __3.GetShapeMultiplier());
                float hitBonus = DamageNumbersIntegration.CurrentHitBonus;
                if (Plugin.DebugLog.Value) {
                    Plugin.Log.LogInfo("[DamageNumbers] accept amount=" + amount + " multiplier=" + shapeMultiplier +
                        " bonus=" + hitBonus + " part=" + __3.shapeId.part + " damageType=" + __4.damageType +
                        " critical=" + __4.isCritical + " target=" + SafeName(__instance) +
                        " source=" + DescribeSource(__4));
                }
                // Writes into the innermost slot. A second accepted log in the same ReceiveDamage
                // overwrites the first. The sequence is taken at log time, not when the hit is
                // registered.
                PendingStack[_depth - 1] = new PendingHit {
                    HasHit = true,
                    Target = __instance,
                    Source = __4,
                    Amount = amount,
                    Multiplier = shapeMultiplier,
                    Bonus = hitBonus,
                    Sequence = ++_nextSequence
                };
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[DamageNumbers] CreateDamageLog postfix failed: " + ex);
            }
        }

        /// <summary>
        /// Registers a hit immediately, without waiting for a ReceiveDamage result. A target that
        /// is not a Unit becomes null, and the target rules are then skipped.
        /// </summary>
        internal static void ShowResolvedHit(ResolvedHit hit) {
            if (!Plugin.Enabled.Value) {
                return;
            }
            try {
                Unit target = hit.Target as Unit;
                if (!IsShowableAmount(hit.Damage, target)) {
                    return;
                }
                string reason;
                if (target != null && !IsAllowedTarget(target, out reason)) {
                    if (Plugin.DebugLog.Value) {
                        Plugin.Log.LogInfo("[DamageNumbers] reject target: " + reason + " target=" + SafeName(target));
                    }
                    return;
                }
                UnityEngine.Object weapon = hit.Weapon as UnityEngine.Object;
                // A hit with no weapon that is not melee counts as a player-owned secondary
                // effect, which its setting can turn off.
                if (weapon == null && !hit.Melee && !Plugin.ShowPlayerOwnedSecondaryEffects.Value) {
                    if (Plugin.DebugLog.Value) {
                        Plugin.Log.LogInfo("[DamageNumbers] reject source: player-owned secondary damage is disabled target=" + SafeName(target));
                    }
                    return;
                }
                float bonus = DamageNumbersIntegration.SanitizeBonus(hit.BonusMultiplier);
                if (Plugin.DebugLog.Value) {
                    Plugin.Log.LogInfo("[DamageNumbers] accept resolved amount=" + hit.Damage + " multiplier=" +
                        hit.HitMultiplier + " bonus=" + bonus + " damageType=" + ((DamageTypes)hit.DamageType) + " critical=" +
                        hit.IsCritical + " target=" + SafeName(target) + " weapon=" + SafeName(weapon));
                }
                // A weapon id of 0 stands for no weapon, and a DealtFrame of zero or less falls
                // back to the current frame.
                DamageNumberManager.RegisterResolvedDamage(
                    target, hit.Position, weapon == null ? 0 : weapon.GetInstanceID(), hit.Melee,
                    (DamageTypes)hit.DamageType, hit.IsCritical, hit.Damage, Mathf.Max(0f, hit.HitMultiplier), bonus,
                    hit.DealtFrame > 0 ? hit.DealtFrame : Time.frameCount, ++_nextSequence);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[DamageNumbers] Showing a resolved hit failed: " + ex);
            }
        }

        private static bool IsShowableAmount(float amount, Unit target) {
            // NaN must be checked explicitly, because NaN < MinDamageToShow is false and would
            // otherwise pass the threshold test.
            if (float.IsNaN(amount) || float.IsInfinity(amount)) {
                if (Plugin.DebugLog.Value) {
                    Plugin.Log.LogInfo("[DamageNumbers] reject non-finite damage amount=" + amount + " target=" + SafeName(target));
                }
                return false;
            }
            // Example: with MinDamageToShow at 1, an amount of 0.5 is rejected and an amount of 1
            // is shown.
            if (amount < Plugin.MinDamageToShow.Value) {
                if (Plugin.DebugLog.Value) {
                    Plugin.Log.LogInfo("[DamageNumbers] reject low damage amount=" + amount + " target=" + SafeName(target));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The player is always rejected. Non-Npc units are rejected only when RequireNpcTarget is
        /// on.
        /// </summary>
        private static bool IsAllowedTarget(Unit target, out string reason) {
            if (target.isPlayer) {
                reason = "target is player";
                return false;
            }
            if (Plugin.RequireNpcTarget.Value && !(target is Npc)) {
                reason = "target is not Npc";
                return false;
            }
            // Some units (target dummies) have their own damage text drawn by the game.
            if (VanillaDamageText.UnitShowsOwnDamageText(target)) {
                reason = "the game draws its own damage text for this unit (target dummy)";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// A hit passes the first check if either sourceData.isPlayer or a player sourceUnit marks
        /// it as the player's. The status and strict-source settings can still reject it. It is
        /// then accepted if it has a weapon, is melee, is periodic status damage, or is a
        /// player-created secondary effect.
        /// </summary>
        private static bool IsPlayerExecutedAttack(DamageSourceData sourceData, out string reason) {
            bool actorIsPlayer = sourceData.sourceUnit != null && sourceData.sourceUnit.isPlayer;
            bool periodicModifierDamage = sourceData.states.isPeriodicModifier;
            if (!sourceData.isPlayer && !actorIsPlayer) {
                reason = "sourceData.isPlayer is false and sourceUnit is not the player";
                return false;
            }
            // Example: periodic damage with ShowStatusEffectDamage off is rejected here even if a
            // weapon is set.
            if (periodicModifierDamage && !Plugin.ShowStatusEffectDamage.Value) {
                reason = "player-applied status damage is disabled";
                return false;
            }
            if (Plugin.RequireSourceUnitPlayer.Value && !actorIsPlayer) {
                reason = (sourceData.sourceUnit == null) ? "sourceUnit is null" : "sourceUnit is not player";
                return false;
            }
            if (sourceData.sourceWeapon != null) {
                reason = null;
                return true;
            }
            if (sourceData.melee) {
                reason = null;
                return true;
            }
            if (periodicModifierDamage) {
                reason = null;
                return true;
            }
            // notCreatedByPlayer excludes secondary effects the player did not create, even when
            // the hit is attributed to the player.
            if (Plugin.ShowPlayerOwnedSecondaryEffects.Value && !sourceData.states.notCreatedByPlayer) {
                reason = null;
                return true;
            }
            reason = "no weapon/melee/player-owned secondary marker";
            return false;
        }

        /// <summary>
        /// Builds the one-line source summary used only in debug log messages.
        /// </summary>
        private static string DescribeSource(DamageSourceData sourceData) {
            string sourceUnit = (sourceData.sourceUnit == null) ? "null" : SafeName(sourceData.sourceUnit);
            string sourceWeapon = (sourceData.sourceWeapon == null) ? "null" : sourceData.sourceWeapon.name;
            return "isPlayer=" + sourceData.isPlayer +
                ", melee=" + sourceData.melee +
                ", periodic=" + sourceData.states.isPeriodicModifier +
                ", weapon=" + sourceWeapon +
                ", unit=" + sourceUnit +
                ", instanceId=" + sourceData.instanceId +
                ", name=" + sourceData.name;
        }

        /// <summary>
        /// Uses Unity's overloaded null check, so destroyed objects also print "null" instead of
        /// throwing.
        /// </summary>
        private static string SafeName(UnityEngine.Object obj) {
            return (obj == null) ? "null" : obj.name;
        }
    }
}

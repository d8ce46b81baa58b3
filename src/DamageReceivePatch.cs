/*
 * Installs the damage patches by handing the Harmony instance straight to DamageLogPatch.Apply.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using UnityEngine.Rendering;

namespace SulfurDamageNumbersMod
{
    internal static class DamageReceivePatch
    {
        public static void Apply(Harmony harmony)
        {
            DamageLogPatch.Apply(harmony);
        }
    }
}

using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace SulfurDamageNumbersMod
{
    /// <summary>
    /// Reaches the game's own floating damage text: the prefab it draws its numbers with (on target
    /// dummies) and its damage-type colours. A failure on the game's side throws to the caller.
    /// </summary>
    internal static class VanillaDamageText
    {
        public static bool IsReady { get; private set; }

        public static GameObject TextPrefab { get; private set; }

        /// <summary>
        /// Looks for the game's damage number prefab; ready only while it is found.
        /// </summary>
        public static void Poll()
        {
            DamageTextSettings settings = DamageTextSettings.Instance;
            TextPrefab = settings != null ? settings.damageNumberPrefab : null;
            IsReady = TextPrefab != null;
        }

        public static Color GetDamageTypeColor(DamageTypes damageType)
        {
            return DamageTextSettings.Instance.damageTypeColors[(int)damageType];
        }

        /// <summary>
        /// True for target dummies, on which the game draws its own damage text.
        /// </summary>
        public static bool UnitShowsOwnDamageText(Unit unit)
        {
            return unit is TargetDummy;
        }
    }
}

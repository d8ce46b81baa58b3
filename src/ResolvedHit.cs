using UnityEngine;

namespace SulfurDamageNumbersMod
{
    /// <summary>
    /// A hit whose final damage another mod has already worked out, handed to
    /// DamageNumbersIntegration.ShowResolvedHit.
    /// </summary>
    public struct ResolvedHit
    {
        /// <summary>The unit that was hit, or null to place the number at Position.</summary>
        public object Target;
        /// <summary>The weapon that dealt the hit; null counts as a secondary effect unless Melee.</summary>
        public object Weapon;
        public bool Melee;
        public float Damage;
        public Vector3? Position;
        public float HitMultiplier;
        public float BonusMultiplier;
        /// <summary>The game's damage type, as its number.</summary>
        public int DamageType;
        public bool IsCritical;
        /// <summary>The frame the hit was dealt in; 0 or less means the current frame.</summary>
        public int DealtFrame;
    }
}

/*
 * Holds the record of one damage hit, two keys that group hits, helpers that build the text and
 * color of a damage number, and the static surface other mods use to hook into the display.
 * DamageHit carries a hit's target, frame, source, damage type, critical flag, amount, multiplier,
 * bonus and sequence. PerHitSpreadKey compares hits by target, frame and source alone, and
 * AggregateKey also compares damage type and melee. DamageNumberText and DamageNumberColor turn a
 * hit's bonus and multiplier into a label and a color. DamageNumbersIntegration stores delegates
 * registered by other mods, reads them on demand, and passes resolved hits on to DamageLogPatch.
 */
using System;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace SulfurDamageNumbersMod
{
    internal struct DamageHit
    {
        public int TargetId;
        public int Frame;
        public Vector3 Position;
        public int SourceId;
        public bool Melee;
        public DamageTypes DamageType;
        public bool Critical;
        public float Amount;
        public float Multiplier;
        public float Bonus;
        public int Sequence;

        /// <summary>
        /// Picks the first identity it can find: the weapon's instance id, then the stored
        /// instanceId, then the unit's instance id. Two hits from one weapon share an id even if
        /// their units differ, and hits with no source at all share 0, so keys built from them
        /// compare equal on source.
        /// </summary>
        public static int SourceIdOf(DamageSourceData sourceData)
        {
            if (sourceData.sourceWeapon != null)
            {
                return sourceData.sourceWeapon.GetInstanceID();
            }
            if (sourceData.instanceId != 0)
            {
                return sourceData.instanceId;
            }
            if (sourceData.sourceUnit != null)
            {
                return sourceData.sourceUnit.GetInstanceID();
            }
            return 0;
        }
    }

    /// <summary>
    /// Equality covers target, frame and source only, so two hits that differ only in damage type
    /// or melee give equal keys.
    /// </summary>
    internal struct PerHitSpreadKey : IEquatable<PerHitSpreadKey>
    {
        private int _targetId;
        private int _frame;
        private int _sourceId;

        public static PerHitSpreadKey Create(DamageHit hit)
        {
            return new PerHitSpreadKey
            {
                _targetId = hit.TargetId,
                _frame = hit.Frame,
                _sourceId = hit.SourceId
            };
        }

        public bool Equals(PerHitSpreadKey other)
        {
            return _targetId == other._targetId && _frame == other._frame && _sourceId == other._sourceId;
        }

        public override bool Equals(object obj)
        {
            return obj is PerHitSpreadKey && Equals((PerHitSpreadKey)obj);
        }

        public override int GetHashCode()
        {
            // Multiply-and-xor hash, with overflow wrapping in C#'s default unchecked context. For
            // target 1, frame 2 and source 3: 1*397 ^ 2 = 399, then 399*397 = 158403, and 158403 ^
            // 3 = 158400.
            return ((_targetId * 397 ^ _frame) * 397) ^ _sourceId;
        }
    }

    /// <summary>
    /// Finer grouping than PerHitSpreadKey: hits on the same target, frame and source still differ
    /// here if their damage type or melee flag differs.
    /// </summary>
    internal struct AggregateKey : IEquatable<AggregateKey>
    {
        private int _targetId;
        private int _frame;
        private int _sourceId;
        private int _damageType;
        private bool _melee;

        public static AggregateKey Create(DamageHit hit)
        {
            return new AggregateKey
            {
                _targetId = hit.TargetId,
                _frame = hit.Frame,
                _sourceId = hit.SourceId,
                _damageType = Convert.ToInt32(hit.DamageType),
                _melee = hit.Melee
            };
        }

        public bool Equals(AggregateKey other)
        {
            return _targetId == other._targetId &&
                   _frame == other._frame &&
                   _sourceId == other._sourceId &&
                   _damageType == other._damageType &&
                   _melee == other._melee;
        }

        public override bool Equals(object obj)
        {
            return obj is AggregateKey && Equals((AggregateKey)obj);
        }

        public override int GetHashCode()
        {
            int hash = _targetId;
            hash = hash * 397 ^ _frame;
            hash = hash * 397 ^ _sourceId;
            hash = hash * 397 ^ _damageType;
            // The melee flag adds 0 or 1 as the last term.
            hash = hash * 397 ^ (_melee ? 1 : 0);
            return hash;
        }
    }

    /// <summary>
    /// Builds rich-text strings for damage numbers and caches only the label for the most recent
    /// bonus, so repeating the same bonus builds no new strings.
    /// </summary>
    internal static class DamageNumberText
    {
        private const string LabelOpen = "<size=55%>";
        private const string LabelClose = "</size>";
        private const string Gap = "<space=0.25em>";
        private static float _labelBonus = -1f;
        private static string _label;
        private static string _hiddenLabel;
        private static string _multiplySign;

        public static string WithBonus(string number, float bonus)
        {
            // A bonus of zero or less means no label; SanitizeBonus returns 0 for a bonus that
            // should not be shown.
            if (bonus <= 0f)
            {
                return number;
            }

            // Exact float comparison against the cached bonus. The starting value of -1 differs
            // from any positive bonus, so the first call always builds the label.
            if (bonus != _labelBonus)
            {
                _labelBonus = bonus;
                // For a bonus of 1.5 the label becomes "<size=55%>×1.5</size>". The "0.##" format
                // keeps at most two decimals, so 1.256 gives "1.26", and the invariant culture
                // always writes '.' as the decimal point.
                _label = LabelOpen + MultiplySign + bonus.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + LabelClose;
                // An invisible copy of the label goes before the number, so with centered
                // alignment the same width sits on both sides and the digits stay in the middle.
                _hiddenLabel = "<alpha=#00>" + _label + "<alpha=#FF>" + Gap;
                _label = Gap + _label;
            }

            // Result: hidden label, gap, number, gap, visible label.
            return _hiddenLabel + number + _label;
        }

        /// <summary>
        /// Checks once whether the default TextMeshPro font has '×' and falls back to 'x'. The
        /// choice is cached, including the fallback made when no default font is set.
        /// </summary>
        private static string MultiplySign
        {
            get
            {
                if (_multiplySign == null)
                {
                    TMPro.TMP_FontAsset font = TMPro.TMP_Settings.defaultFontAsset;
                    _multiplySign = font != null && font.HasCharacter('×', false, false) ? "×" : "x";
                }
                return _multiplySign;
            }
        }
    }

    internal static class DamageNumberColor
    {
        private static readonly Color NormalDamageColor = Color.white;
        private static readonly Color OrangeDamageColor = new Color(1.0f, 0.5f, 0.0f, 1.0f);

        /// <summary>
        /// When weakspot colors are on: 1.5 or more gives red, 1.0 up to 1.5 orange, 0.75 up to 1.0
        /// yellow, and anything lower, zero or negative gives white. For example, 1.2 gives orange
        /// and 0.8 gives yellow.
        /// </summary>
        public static Color ForMultiplier(float multiplier)
        {
            if (!Plugin.UseWeakspotColors.Value)
            {
                return NormalDamageColor;
            }
            if (multiplier <= 0.0f)
            {
                return NormalDamageColor;
            }
            // When this option is on, a multiplier within 0.0001 of 1.0 shows white instead of
            // orange.
            if (Plugin.TreatOneMultiplierAsNormal.Value && Mathf.Abs(multiplier - 1.0f) <= 0.0001f)
            {
                return NormalDamageColor;
            }
            if (multiplier >= 1.5f)
            {
                return Color.red;
            }
            if (multiplier >= 1.0f)
            {
                return OrangeDamageColor;
            }
            if (multiplier >= 0.75f)
            {
                return Color.yellow;
            }
            return NormalDamageColor;
        }
    }

    /// <summary>
    /// Coordination API for other mods that want their hits shown as damage numbers.
    /// </summary>
    public static class DamageNumbersIntegration
    {
        /// <summary>
        /// Delegates registered by other mods; null until set and after Reset.
        /// </summary>
        private static Func<bool> _isResolvingRemoteHit;
        private static Func<float> _currentHitBonus;
        private static bool _showsHitBonus;

        /// <summary>
        /// Lets another mod declare that a remote hit is currently being resolved.
        /// </summary>
        public static void SetRemoteHitScope(Func<bool> isResolvingRemoteHit)
        {
            _isResolvingRemoteHit = isResolvingRemoteHit;
        }

        /// <summary>
        /// Lets another mod apply its own damage multiplier to damage number text.
        /// Return the current bonus as a decimal multiplier; values below 1.005 are
        /// not shown.
        /// </summary>
        public static void SetHitBonusScope(Func<float> currentHitBonus)
        {
            _currentHitBonus = currentHitBonus;
        }

        /// <summary>
        /// True while a hit bonus is being drawn with the damage numbers.
        /// </summary>
        public static bool ShowsHitBonus { get { return _showsHitBonus; } }

        /// <summary>
        /// Raised when ShowsHitBonus changes. Exceptions thrown by handlers are
        /// caught and logged.
        /// </summary>
        public static event Action ShowsHitBonusChanged;

        /// <summary>
        /// Passes the hit straight to DamageLogPatch, which does the showing.
        /// </summary>
        public static void ShowResolvedHit(ResolvedHit hit)
        {
            DamageLogPatch.ShowResolvedHit(hit);
        }

        internal static bool IsResolvingRemoteHit
        {
            get
            {
                // Reads the delegate into a local once, so the null check and the call use the
                // same delegate even if the field is replaced in between.
                Func<bool> scope = _isResolvingRemoteHit;
                return scope != null && scope();
            }
        }

        internal static float CurrentHitBonus
        {
            get
            {
                Func<float> scope = _currentHitBonus;
                if (scope == null)
                {
                    return 0f;
                }

                // Exceptions thrown by the registered delegate are not caught here.
                return SanitizeBonus(scope());
            }
        }

        /// <summary>
        /// Returns 0 for "don't show" and otherwise clamps the bonus to at most 99. Examples: 1.004
        /// gives 0, 1.25 gives 1.25, 250 gives 99, and NaN gives 0.
        /// </summary>
        internal static float SanitizeBonus(float bonus)
        {
            const float minShownBonus = 1.005f;
            const float maxShownBonus = 99f;

            if (float.IsNaN(bonus) || float.IsInfinity(bonus) || bonus < minShownBonus)
            {
                return 0f;
            }
            return Mathf.Min(bonus, maxShownBonus);
        }

        /// <summary>
        /// Raises ShowsHitBonusChanged only on a real change. A handler exception is logged, not
        /// passed to the caller, but it stops any later handlers in the same invocation.
        /// </summary>
        internal static void SetShowsHitBonus(bool shows)
        {
            if (_showsHitBonus == shows)
            {
                return;
            }

            _showsHitBonus = shows;
            Action changed = ShowsHitBonusChanged;
            if (changed == null)
            {
                return;
            }

            try
            {
                changed();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[DamageNumbers] An integration failed while following the hit bonus display: " + exception);
            }
        }

        /// <summary>
        /// Clears both registrations and turns the bonus display off, which raises the change event
        /// if it was on.
        /// </summary>
        internal static void Reset()
        {
            _isResolvingRemoteHit = null;
            _currentHitBonus = null;
            SetShowsHitBonus(false);
        }
    }
}

// Stand-in for the game's own assembly: its game manager, units, damage data, hit boxes and its
// floating damage text. Not the real game: a unit takes damage for real, nothing else of the game
// is here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.HitboxColliders;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Weapons;
using TMPro;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    public enum GameState { MainMenu, Loading, Running, Paused }

    /// <summary>A behaviour of which the scene holds one, reachable through Instance.</summary>
    public abstract class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() { Instance = (T)this; }

        protected virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public sealed class GameManager : StaticInstance<GameManager>
    {
        public GameState gameState = GameState.Running;
    }

    /// <summary>
    /// The game's floating damage text: the prefab it draws its own numbers with (on target
    /// dummies) and its colour for each damage type, indexed by DamageTypes.
    /// </summary>
    public sealed class DamageTextSettings : StaticInstance<DamageTextSettings>
    {
        public GameObject damageNumberPrefab;
        public Color[] damageTypeColors =
        {
            new Color(1f, 1f, 1f), new Color(1f, 0.45f, 0.1f), new Color(0.45f, 0.8f, 1f),
            new Color(0.7f, 0.55f, 1f), new Color(0.45f, 1f, 0.3f),
        };

        protected override void Awake()
        {
            base.Awake();
            damageNumberPrefab = new GameObject("DamageNumber");
            damageNumberPrefab.AddComponent<DamageNumber>();
            var text = new GameObject("Text", typeof(TextMeshPro)).GetComponent<TextMeshPro>();
            text.transform.SetParent(damageNumberPrefab.transform, false);
            text.fontSize = 4f;
            text.alignment = TextAlignmentOptions.Center;
            damageNumberPrefab.SetActive(false);
            damageNumberPrefab.transform.SetParent(transform, false);
        }
    }

    /// <summary>The component on the game's damage number prefab.</summary>
    public sealed class DamageNumber : MonoBehaviour
    {
        /// <summary>How much larger the game draws a critical hit.</summary>
        public float criticalScale = 1.5f;
    }
}

namespace PerfectRandom.Sulfur.Core.Weapons
{
    public sealed class Weapon : MonoBehaviour { }
}

namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum DamageTypes { Physical, Fire, Frost, Shock, Poison }

    public struct DamageSourceData
    {
        public bool isPlayer;
        public Units.Unit sourceUnit;
        public Weapon sourceWeapon;
        public bool melee;
        public DamageTypes damageType;
        public bool isCritical;
        public int instanceId;
        public string name;
        public DamageStates states;
    }

    public struct DamageStates
    {
        public bool isPeriodicModifier;
        public bool notCreatedByPlayer;
    }
}

namespace PerfectRandom.Sulfur.Core.HitboxColliders
{
    public enum Parts { None, Head, Torso, Arm, Leg }

    public static class Hitmesh
    {
        private static readonly float[] PartMultipliers = { 1f, 2f, 1f, 0.8f, 0.5f };

        public struct ShapeId
        {
            public Parts part;
        }

        /// <summary>Where a hit landed.</summary>
        public struct Data
        {
            public ShapeId shapeId;

            public float GetShapeMultiplier() => PartMultipliers[(int)shapeId.part];
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Units
{
    public class Unit : MonoBehaviour
    {
        public bool isPlayer;
        public float health = 100f;
        public readonly List<float> damageLog = new List<float>();

        /// <summary>Raised inside ReceiveDamage once the damage is applied; the game's on-hit
        /// effects run here.</summary>
        public event Action<Unit> damageTaken;

        /// <summary>Works out the damage for the part that was hit, logs it, and applies it unless
        /// the unit is dead. Returns whether it applied the damage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ReceiveDamage(float damage, DamageSourceData source, Hitmesh.Data hit, Vector3? hitPoint)
        {
            float dealt = hit.shapeId.part == Parts.None ? damage : damage * hit.GetShapeMultiplier();
            CreateDamageLog(dealt, health, source.damageType, hit, source);
            if (health <= 0f)
            {
                return false;
            }
            health -= dealt;
            damageTaken?.Invoke(this);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateDamageLog(float damage, float healthBefore, DamageTypes damageType, Hitmesh.Data hit, DamageSourceData source)
        {
            damageLog.Add(damage);
        }
    }

    public class Npc : Unit
    {
        public Transform overhead;
    }

    /// <summary>A training target; the game draws its own damage text on it.</summary>
    public sealed class TargetDummy : Npc { }
}

using System.Collections.Generic;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.HitboxColliders;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using TMPro;
using UnityEngine;

namespace SulfurDamageNumbersMod.Example
{
    /// <summary>A number as the screen shows it: its renderer, text, colour, place and alpha.
    /// Screen numbers are placed in pixels, the others in world units.</summary>
    public sealed record ShownNumber(string Renderer, string Text, Color Color, Vector3 Position, float Alpha, float Scale);

    /// <summary>
    /// The game's side and the loader's: a game in Running, a main camera at the origin looking
    /// along +z, the player with a pistol, two NPCs, a target dummy and a crate that is no NPC, and
    /// the plug-in added to a GameObject as the loader adds it. Settings come from the cfg file in
    /// the working directory.
    /// </summary>
    public sealed class Scene
    {
        public readonly GameManager Game;
        public readonly DamageTextSettings DamageText;
        public readonly Unit Player;
        public readonly Weapon Pistol;
        public readonly Dictionary<string, Unit> Units = new Dictionary<string, Unit>();
        public GameObject Loader;

        public Scene()
        {
            Engine.Reset();
            var game = new GameObject("Game");
            Game = game.AddComponent<GameManager>();
            DamageText = game.AddComponent<DamageTextSettings>();
            new GameObject("Main Camera").AddComponent<Camera>();

            Player = AddUnit<Unit>("player", new Vector3(0f, 0f, 0f));
            Player.isPlayer = true;
            Pistol = new GameObject("Pistol").AddComponent<Weapon>();
            AddUnit<Npc>("grunt", new Vector3(0f, 0f, 10f));
            AddUnit<Npc>("brute", new Vector3(4f, 0f, 12f));
            AddUnit<TargetDummy>("dummy", new Vector3(-4f, 0f, 10f));
            AddUnit<Unit>("crate", new Vector3(2f, 0f, 8f));
            Load();
        }

        /// <summary>The loader's part: creates the plug-in on a GameObject of its own.</summary>
        public void Load()
        {
            Loader = new GameObject("BepInEx_Manager");
            Loader.AddComponent<Plugin>();
        }

        private T AddUnit<T>(string name, Vector3 position) where T : Unit
        {
            var go = new GameObject(name);
            go.transform.position = position;
            T unit = go.AddComponent<T>();
            if (unit is Npc npc)
            {
                npc.overhead = new GameObject(name + " overhead").transform;
                npc.overhead.SetParent(go.transform, false);
                npc.overhead.localPosition = new Vector3(0f, 2f, 0f);
            }
            Units[name] = unit;
            return unit;
        }

        /// <summary>The source of a player's shot with the pistol.</summary>
        public DamageSourceData PlayerShot() => new DamageSourceData
        {
            isPlayer = true, sourceUnit = Player, sourceWeapon = Pistol, name = "Pistol",
        };

        /// <summary>The game's damage path: the target receives the damage on the given part.</summary>
        public bool Hit(string target, float amount, Parts part, DamageSourceData source) =>
            Units[target].ReceiveDamage(amount, source, new Hitmesh.Data { shapeId = new Hitmesh.ShapeId { part = part } }, null);

        public bool Hit(string target, float amount, Parts part = Parts.Torso) => Hit(target, amount, part, PlayerShot());

        /// <summary>Every number on the screen now: the plug-in's faces and the game's own numbers.</summary>
        public List<ShownNumber> Numbers()
        {
            var shown = new List<ShownNumber>();
            foreach (TMP_Text text in Object.FindObjectsOfType<TMP_Text>().Where(t => t.enabled))
            {
                Transform root = text.transform.parent;
                if (root.GetComponent<DamageNumber>() != null)
                {
                    shown.Add(new ShownNumber("vanilla", text.text, text.color, root.position, text.color.a, root.localScale.x));
                }
                else if (text.name == "Face" && text is TextMeshProUGUI ui && CanvasShown(root))
                {
                    Vector2 at = ((RectTransform)root).anchoredPosition;
                    shown.Add(new ShownNumber("screen", text.text, text.color, new Vector3(at.x, at.y, 0f), ui.canvasRenderer.GetAlpha(), 1f));
                }
                else if (text.name == "Face" && text is TextMeshPro)
                {
                    shown.Add(new ShownNumber("world", text.text, text.color, root.position, text.color.a, root.localScale.x));
                }
            }
            return shown;
        }

        private static bool CanvasShown(Transform transform)
        {
            for (; transform != null; transform = transform.parent)
            {
                Canvas canvas = transform.GetComponent<Canvas>();
                if (canvas != null) return canvas.enabled;
            }
            return false;
        }
    }
}

using System;
using System.Globalization;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.HitboxColliders;
using PerfectRandom.Sulfur.Core.Stats;
using SulfurDamageNumbersMod;
using SulfurDamageNumbersMod.Example;
using UnityEngine;

// Reads one command a line from standard input; see README.md for the list.
var scene = new Scene();
bool remote = false;
GameObject prefab = scene.DamageText.damageNumberPrefab;
DamageNumbersIntegration.ShowsHitBonusChanged += () => Console.WriteLine("ShowsHitBonusChanged: ShowsHitBonus = " + DamageNumbersIntegration.ShowsHitBonus);
DamageNumbersIntegration.SetRemoteHitScope(() => remote);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    try
    {
        switch (words[0])
        {
            case "hit":
                DamageSourceData source = scene.PlayerShot();
                Parts part = Parts.Torso;
                foreach (string flag in words.Skip(3))
                {
                    if (flag == "melee") source.melee = true;
                    else if (flag == "status") source.states.isPeriodicModifier = true;
                    else if (flag == "crit") source.isCritical = true;
                    else if (flag == "noweapon") source.sourceWeapon = null;
                    else if (flag == "notbyplayer") source.states.notCreatedByPlayer = true;
                    else if (flag == "from=none") source.sourceUnit = null;
                    else if (flag.StartsWith("from="))
                    {
                        source.sourceUnit = scene.Units[flag.Substring(5)];
                        source.isPlayer = source.sourceUnit.isPlayer;
                        source.sourceWeapon = null;
                    }
                    else if (Enum.TryParse(flag, true, out DamageTypes type)) source.damageType = type;
                    else part = Enum.Parse<Parts>(flag, true);
                }
                bool applied = scene.Hit(words[1], float.Parse(words[2], CultureInfo.InvariantCulture), part, source);
                Console.WriteLine($"{words[1]} received the hit: applied={applied}, health {scene.Units[words[1]].health.ToString(CultureInfo.InvariantCulture)}");
                break;
            case "frame":
                int frames = words.Length > 1 ? int.Parse(words[1]) : 1;
                for (int i = 0; i < frames; i++) Engine.RunFrame();
                var numbers = scene.Numbers();
                Console.WriteLine($"frame {Time.frameCount}, {Time.time.ToString("0.000", CultureInfo.InvariantCulture)} s: {numbers.Count} number(s)");
                foreach (ShownNumber n in numbers)
                {
                    Console.WriteLine($"  {n.Renderer} \"{n.Text}\" {n.Color} at {n.Position} alpha {n.Alpha.ToString("0.00", CultureInfo.InvariantCulture)} scale {n.Scale.ToString("0.00", CultureInfo.InvariantCulture)}");
                }
                break;
            case "key":
                Engine.PressKey(Enum.Parse<KeyCode>(words[1], true));
                Console.WriteLine(words[1] + " is down in the next frame");
                break;
            case "state":
                scene.Game.gameState = Enum.Parse<GameState>(words[1], true);
                Console.WriteLine("game state: " + scene.Game.gameState);
                break;
            case "bonus":
                float bonus = float.Parse(words[1], CultureInfo.InvariantCulture);
                DamageNumbersIntegration.SetHitBonusScope(() => bonus);
                Console.WriteLine("hit bonus: " + words[1]);
                break;
            case "remote":
                remote = words[1] == "on";
                Console.WriteLine("resolving a remote hit: " + remote);
                break;
            case "resolved":
                DamageNumbersIntegration.ShowResolvedHit(new ResolvedHit
                {
                    Target = words.Length > 2 ? scene.Units[words[2]] : null,
                    Position = words.Length > 2 ? (Vector3?)null : new Vector3(0f, 1f, 8f),
                    Weapon = scene.Pistol,
                    Damage = float.Parse(words[1], CultureInfo.InvariantCulture),
                    HitMultiplier = 1f,
                });
                Console.WriteLine("resolved hit handed on");
                break;
            case "prefab":
                scene.DamageText.damageNumberPrefab = words[1] == "on" ? prefab : null;
                Console.WriteLine("the game's damage number prefab: " + words[1]);
                break;
            default:
                Console.WriteLine("unknown command: " + words[0]);
                break;
        }
    }
    catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is IndexOutOfRangeException || exception is System.Collections.Generic.KeyNotFoundException)
    {
        Console.WriteLine("cannot read \"" + line + "\": " + exception.Message);
    }
}

// The game quits: every object is destroyed, the plug-in with it.
Engine.Reset();
Console.WriteLine("quit: the plug-in was destroyed");

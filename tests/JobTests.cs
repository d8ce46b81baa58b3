/*
 * Exercises the damage-number plugin end to end through PluginTest's helpers. Load writes config
 * lines and starts the plugin, S.Hit drives a unit's ReceiveDamage with a player shot, and Frame
 * advances the engine, one frame by default or the given count, and returns the numbers then
 * shown. Each test loads first, triggers hits, key presses or integration calls, then checks text,
 * colour, screen position, alpha, scale and log lines over one or more frames. Several tests
 * change Plugin's config entries mid-run to show that a setting takes effect without reloading.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.HitboxColliders;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using SulfurDamageNumbersMod.Example;
using UnityEngine;
using Xunit;

namespace SulfurDamageNumbersMod.Tests
{
    /// <summary>One test for each job in JOBS.md, in its order.</summary>
    public sealed class JobTests : PluginTest
    {
        /// <summary>
        /// Compares colours by red, green and blue only, so a number's fading alpha never affects
        /// equality; it is internal static so RuleTests can import it with using static.
        /// </summary>
        internal static (float, float, float) Rgb(Color c) => (c.r, c.g, c.b);

        [Fact]
        public void LoadBindsPatchesAndCreatesTheManagerAndUnloadUndoesIt()
        {
            Load("Display.Renderer = Both");
            string cfg = File.ReadAllText(CfgPath);
            // The config file holds 31 entries, each written as one "Name = value" line, so
            // counting those lines counts the bound settings.
            Assert.Equal(31, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            // The Renderer line given to Load appears exactly once, so binding kept the preset
            // value instead of writing a second default line.
            Assert.Single(Regex.Matches(cfg, @"^Renderer = Both$", RegexOptions.Multiline));
            Assert.Equal(RenderMode.Both, Plugin.Renderer.Value);
            Assert.Contains("patched Unit.ReceiveDamage and Unit.CreateDamageLog", Log);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<DamageNumberManager>());

            // Destroying the loader is the unload path: one frame later the manager is gone and no
            // Harmony patch remains under the plugin's GUID, so a hit draws nothing.
            UnityEngine.Object.Destroy(S.Loader);
            Engine.RunFrame();
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<DamageNumberManager>());
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
            S.Hit("grunt", 20);
            Assert.Empty(Frame());

            // Loading again restores everything; Renderer is still Both, so one hit gives two "20"
            // numbers, one per renderer.
            S.Load();
            S.Hit("grunt", 20);
            Assert.Equal(2, Frame().Count(n => n.Text == "20"));
        }

        [Fact]
        public void PlayersHitRisesFromTheOverheadPointFadesAndExpires()
        {
            // Default settings use the screen overlay, and the number starts at the grunt's
            // overhead point projected to the screen.
            Load();
            S.Hit("grunt", 20);
            ShownNumber shown = Assert.Single(Frame());
            Assert.Equal(("screen", "20"), (shown.Renderer, shown.Text));
            Vector3 overhead = ScreenPointOf("grunt");
            Near(overhead.x, shown.Position.x);
            Near(overhead.y, shown.Position.y);

            // After 29 more frames the number has risen and its alpha is near 0.5; 32 frames later
            // it has expired.
            ShownNumber half = Assert.Single(Frame(29));
            Assert.True(half.Position.y > shown.Position.y);
            Near(0.5f, half.Alpha, 0.02f);
            Assert.Empty(Frame(32));
        }

        [Fact]
        public void RefusedHitsShowNothingAndLogWhy()
        {
            // Debug logging makes every refusal write its reason; the other two settings turn on
            // the source-unit and status-damage checks tested below.
            Load("General.DebugLog = true", "Filter.RequireSourceUnitPlayer = true", "Filter.ShowStatusEffectDamage = false");
            DamageSourceData shot = S.PlayerShot();
            // Runs one hit, then asserts that the frame shows nothing and that the log holds the
            // expected reason.
            void Refused(Action hit, string reason)
            {
                hit();
                Assert.Empty(Frame());
                Assert.Contains(reason, Log);
            }

            Refused(() => S.Hit("player", 10), "reject target: target is player");
            Refused(() => S.Hit("crate", 10), "reject target: target is not Npc");
            // The dummy is refused because the game already draws damage text for it.
            Refused(() => S.Hit("dummy", 10), "reject target: the game draws its own damage text");
            DamageSourceData npc = shot;
            npc.isPlayer = false;
            npc.sourceUnit = S.Units["brute"];
            Refused(() => S.Hit("grunt", 10, Parts.Torso, npc), "reject source: sourceData.isPlayer is false");
            DamageSourceData noUnit = shot;
            noUnit.sourceUnit = null;
            Refused(() => S.Hit("grunt", 10, Parts.Torso, noUnit), "reject source: sourceUnit is null");
            DamageSourceData status = shot;
            status.states.isPeriodicModifier = true;
            Refused(() => S.Hit("grunt", 10, Parts.Torso, status), "reject source: player-applied status damage is disabled");
            DamageSourceData weaponless = shot;
            weaponless.sourceWeapon = null;
            Refused(() => S.Hit("grunt", 10, Parts.Torso, weaponless), "reject source: no weapon/melee/player-owned secondary marker");
            // 0.005 is below the smallest amount shown, and NaN and infinity are refused before
            // any formatting.
            Refused(() => S.Hit("grunt", 0.005f), "reject low damage amount=0.005");
            Refused(() => S.Hit("grunt", float.NaN), "reject non-finite damage amount=NaN");
            Refused(() => S.Hit("grunt", float.PositiveInfinity), "reject non-finite damage amount=" + float.PositiveInfinity);
            // With the brute's health at 0 the game does not apply the logged amount, so the hit
            // is dropped after logging.
            S.Units["brute"].health = 0f;
            Refused(() => S.Hit("brute", 10), "drop: the game did not apply the logged damage amount=10");
            // A remote-hit scope that returns true marks every hit as another player's; setting it
            // back to null restores normal hits.
            DamageNumbersIntegration.SetRemoteHitScope(() => true);
            Refused(() => S.Hit("grunt", 10), "reject source: another player's hit");
            DamageNumbersIntegration.SetRemoteHitScope(null);
            // Calling CreateDamageLog directly, not from inside ReceiveDamage, is ignored.
            Refused(() => S.Units["grunt"].CreateDamageLog(10, 100, DamageTypes.Physical, default, shot), "ignore damage log outside ReceiveDamage");
        }

        [Fact]
        public void MergedModeAddsUpOneFramesHitsAndStacksTheRest()
        {
            // In Merged mode the two weapon hits of this frame add up to one "20", while the fire
            // hit and the melee hit each get their own number.
            Load();
            S.Hit("grunt", 10);
            S.Hit("grunt", 5, Parts.Head);
            DamageSourceData fire = S.PlayerShot();
            fire.damageType = DamageTypes.Fire;
            S.Hit("grunt", 4, Parts.Torso, fire);
            DamageSourceData melee = S.PlayerShot();
            melee.melee = true;
            S.Hit("grunt", 3, Parts.Torso, melee);

            // Sorting by screen y lists the numbers from the bottom of the stack upward.
            var shown = Frame().OrderBy(n => n.Position.y).ToList();
            Assert.Equal(new[] { "20", "4", "3" }, shown.Select(n => n.Text));
            // The merged number is red, the colour the head hit brings.
            Assert.Equal(Rgb(Color.red), Rgb(shown[0].Color));
            // Each stacked number sits 28 × 1.2 pixels above the one below it.
            Near(28 * 1.2f, shown[1].Position.y - shown[0].Position.y);
            Near(28 * 1.2f, shown[2].Position.y - shown[1].Position.y);
        }

        [Fact]
        public void PerHitModeSpreadsRepeatsOnAGoldenAngleSpiral()
        {
            // PerHit mode gives every hit its own number; a repeat on the same target is pushed
            // out along a golden-angle spiral.
            Load("Display.Mode = PerHit");
            S.Hit("grunt", 10);
            S.Hit("grunt", 11);
            S.Hit("grunt", 12);
            // Sorting by text puts the numbers in hit order, so index k is the k-th repeat.
            var shown = Frame().OrderBy(n => n.Text).ToList();
            Assert.Equal(new[] { "10", "11", "12" }, shown.Select(n => n.Text));
            Vector3 origin = shown[0].Position;
            for (int repeat = 1; repeat < 3; repeat++)
            {
                // Repeat k sits at radius 12·√k and angle k·2.3999631 radians; for k = 1 that is
                // about (−8.8, +8.1) pixels from the first number.
                Near(origin.x + 12f * Mathf.Sqrt(repeat) * Mathf.Cos(repeat * 2.3999631f), shown[repeat].Position.x);
                Near(origin.y + 12f * Mathf.Sqrt(repeat) * Mathf.Sin(repeat * 2.3999631f), shown[repeat].Position.y);
            }
        }

        [Fact]
        public void WeakSpotMultiplierPicksTheColour()
        {
            // Crowding protection is off so repeated hits on the same spot are never skipped, and
            // Last picks the newest number.
            Load("Display.Mode = PerHit", "Limits.EnableCrowdingProtection = false");
            (float, float, float) ColourOf(Parts part)
            {
                S.Hit("grunt", 10, part);
                return Rgb(Frame().Last().Color);
            }

            // The head shows red, the torso orange, the arm yellow, and the leg and a hit with no
            // part white.
            Assert.Equal(Rgb(Color.red), ColourOf(Parts.Head));
            Assert.Equal((1f, 0.5f, 0f), ColourOf(Parts.Torso));
            Assert.Equal(Rgb(Color.yellow), ColourOf(Parts.Arm));
            Assert.Equal(Rgb(Color.white), ColourOf(Parts.Leg));
            Assert.Equal(Rgb(Color.white), ColourOf(Parts.None));
            // Treating a multiplier of one as normal turns the torso white, and turning weak-spot
            // colours off makes even the head white.
            Plugin.TreatOneMultiplierAsNormal.Value = true;
            Assert.Equal(Rgb(Color.white), ColourOf(Parts.Torso));
            Plugin.UseWeakspotColors.Value = false;
            Assert.Equal(Rgb(Color.white), ColourOf(Parts.Head));
        }

        [Fact]
        public void TextIsWholeOrOneDecimalWithAnOptionalBonusLabel()
        {
            // Allowing one active number means each new hit replaces the last, so Assert.Single
            // always reads the newest.
            Load("Limits.MaxActiveNumbers = 1");
            string TextOf(float amount)
            {
                S.Hit("grunt", amount);
                return Assert.Single(Frame()).Text;
            }

            // Whole-number text shows 0.3 as 1, 2.5 as 2 and 12.6 as 13.
            Assert.Equal("1", TextOf(0.3f));
            Assert.Equal("2", TextOf(2.5f));
            Assert.Equal("13", TextOf(12.6f));
            // With decimals on, 12.04 drops its ".0" and shows 12, 12.06 shows 12.1, and 0.04
            // still shows 1.
            Plugin.ShowDecimals.Value = true;
            Assert.Equal("12", TextOf(12.04f));
            Assert.Equal("12.1", TextOf(12.06f));
            Assert.Equal("1", TextOf(0.04f));
            // A bonus of 1.004 adds no label, but 1.5 puts a 55%-size "×1.5" after the number,
            // with an invisible copy before it that keeps the number centred.
            DamageNumbersIntegration.SetHitBonusScope(() => 1.004f);
            Assert.Equal("7", TextOf(7f));
            DamageNumbersIntegration.SetHitBonusScope(() => 1.5f);
            string label = "<size=55%>×1.5</size>";
            Assert.Equal("<alpha=#00>" + label + "<alpha=#FF><space=0.25em>7<space=0.25em>" + label, TextOf(7f));
        }

        [Fact]
        public void WorldAndBothRenderersAndSwitchingStopsTheOtherRenderer()
        {
            // The world renderer places the text at the overhead point's depth and near its
            // height.
            Load("Display.Renderer = WorldTextMeshPro");
            Npc grunt = (Npc)S.Units["grunt"];
            S.Hit("grunt", 20);
            ShownNumber world = Assert.Single(Frame());
            Assert.Equal("world", world.Renderer);
            Assert.Equal(grunt.overhead.position.z, world.Position.z);
            Near(grunt.overhead.position.y, world.Position.y, 0.02f);
            Transform face = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>().First(t => t.name == "Face").transform;
            Vector3 forward = face.rotation * Vector3.forward;
            Vector3 toText = (face.position - Camera.main.transform.position).normalized;
            // The "Face" text's forward direction matches the camera-to-text direction, a dot
            // product near 1, so it turns to face the camera.
            Near(1f, forward.x * toText.x + forward.y * toText.y + forward.z * toText.z, 0.001f);

            // Switching to Both mid-run keeps the world "20"; the brute's hit then appears in both
            // renderers.
            Plugin.Renderer.Value = RenderMode.Both;
            S.Hit("brute", 9);
            Assert.Equal(new[] { "screen 9", "world 20", "world 9" }, Frame().Select(n => n.Renderer + " " + n.Text).OrderBy(s => s));
            // Switching to ScreenSpace removes the world renderer's numbers at once and keeps only
            // the screen one.
            Plugin.Renderer.Value = RenderMode.ScreenSpace;
            Assert.Equal(new[] { "screen 9" }, Frame().Select(n => n.Renderer + " " + n.Text));
        }

        [Fact]
        public void VanillaDrawsTheGamesOwnNumbersOnAlternatingSides()
        {
            // Vanilla mode draws through the game's own DamageText.
            Load("Display.Renderer = Vanilla");
            DamageSourceData fire = S.PlayerShot();
            fire.damageType = DamageTypes.Fire;
            fire.isCritical = true;
            S.Hit("grunt", 10);
            S.Hit("brute", 10, Parts.Head, fire);
            var shown = Frame();
            Assert.Equal(new[] { "vanilla 10", "vanilla 20" }, shown.Select(n => n.Renderer + " " + n.Text));
            // Each vanilla colour comes from the game's damageTypeColors at the hit's damage type
            // index.
            Assert.Equal(Rgb(S.DamageText.damageTypeColors[0]), Rgb(shown[0].Color));
            Assert.Equal(Rgb(S.DamageText.damageTypeColors[(int)DamageTypes.Fire]), Rgb(shown[1].Color));
            // The plain hit has scale 1 and the critical fire head hit scale 1.5.
            Assert.Equal((1f, 1.5f), (shown[0].Scale, shown[1].Scale));

            // Thirty frames later the first number has drifted left and the second right, and the
            // first has risen and faded.
            var later = Frame(30);
            Assert.True(later[0].Position.x < shown[0].Position.x);
            Assert.True(later[1].Position.x > shown[1].Position.x);
            Assert.True(later[0].Position.y > shown[0].Position.y && later[0].Alpha < 1f);

            // With damage-type colours off, a head hit takes the red weak-spot colour.
            Plugin.VanillaUseDamageTypeColors.Value = false;
            S.Hit("grunt", 10, Parts.Head);
            Assert.Equal(Rgb(Color.red), Rgb(Frame().Last().Color));
        }

        [Fact]
        public void CapsDropTheOldestTheExtraAndTheCrowded()
        {
            // At most two new numbers per frame and three active at once.
            Load("General.DebugLog = true", "Limits.MaxNumbersPerFrame = 2", "Limits.MaxActiveNumbers = 3");
            S.Hit("grunt", 1);
            S.Hit("brute", 2);
            // The third hit in the same frame goes past the frame budget, so it is dropped and
            // counted in the log.
            DamageNumbersIntegration.ShowResolvedHit(new ResolvedHit { Position = Vector3.forward * 5f, Weapon = S.Pistol, Damage = 3f });
            Assert.Equal(new[] { "1", "2" }, Frame().Select(n => n.Text).OrderBy(t => t));
            Assert.Contains("droppedByFrameBudget=1, skippedByCrowding=0", Log);

            // A fourth active number pushes out the oldest, "1", leaving 2, 4 and 5.
            S.Hit("grunt", 4);
            S.Hit("brute", 5);
            Assert.Equal(new[] { "2", "4", "5" }, Frame().Select(n => n.Text).OrderBy(t => t));

            // Sixty-one frames clear every number before four more hits, one per frame, on the
            // same unit.
            Frame(61);
            for (int i = 1; i <= 4; i++)
            {
                S.Hit("grunt", 10 + i);
                Frame();
            }
            // The fourth of these hits is skipped for crowding, so 11, 12 and 13 stay.
            Assert.Equal(new[] { "11", "12", "13" }, S.Numbers().Select(n => n.Text).OrderBy(t => t));
            Assert.Contains("droppedByFrameBudget=0, skippedByCrowding=1", Log);
            // With crowding protection off, 15 appears and the oldest, 11, is pushed out.
            Plugin.EnableCrowdingProtection.Value = false;
            S.Hit("grunt", 15);
            Assert.Equal(new[] { "12", "13", "15" }, Frame().Select(n => n.Text).OrderBy(t => t));
            // Lowering the cap to 1 trims to the newest number on the next frame.
            Plugin.MaxActiveNumbers.Value = 1;
            Assert.Equal("15", Assert.Single(Frame()).Text);
        }

        [Fact]
        public void LoadingStopsEveryNumberAndOutsideRunningTheOverlayHides()
        {
            Load();
            S.Hit("grunt", 10);
            Assert.Single(Frame());
            // Pausing hides the overlay without losing the number; running again shows it.
            S.Game.gameState = GameState.Paused;
            Assert.Empty(Frame());
            S.Game.gameState = GameState.Running;
            Assert.Single(Frame());

            // Loading clears every number, and hits or F8 during loading show nothing even once
            // the game runs again.
            S.Game.gameState = GameState.Loading;
            Frame();
            S.Hit("grunt", 20);
            Plugin.DebugSpawnTestOnF8.Value = true;
            Engine.PressKey(KeyCode.F8);
            Assert.Empty(Frame(61));
            S.Game.gameState = GameState.Running;
            Assert.Empty(Frame());
        }

        [Fact]
        public void F8ShowsATestNumberMidScreenEvenWhenDisabled()
        {
            // The F8 test number works even with the plugin disabled and sits at mid-width and 45%
            // of the screen height.
            Load("General.Enabled = false", "General.DebugSpawnTestOnF8 = true");
            Engine.PressKey(KeyCode.F8);
            ShownNumber shown = Assert.Single(Frame());
            Assert.Equal("999", shown.Text);
            Near(Screen.width * 0.5f, shown.Position.x);
            Near(Screen.height * 0.45f, shown.Position.y, 1f);

            // With the option off, F8 spawns nothing more, and the earlier number stays.
            Plugin.DebugSpawnTestOnF8.Value = false;
            Engine.PressKey(KeyCode.F8);
            Assert.Single(Frame());
        }

        [Fact]
        public void IntegrationApiScopesHitsAndShowsResolvedOnes()
        {
            Load();
            int changes = 0;
            Action counted = () => changes++;
            // The handler counts ShowsHitBonus changes; the finally block removes it so this
            // static event keeps no handler from this test.
            DamageNumbersIntegration.ShowsHitBonusChanged += counted;
            try
            {
                Frame(2);
                // The screen overlay can show a hit bonus, and Vanilla cannot; both changes are
                // raised after the frames that follow.
                Assert.True(DamageNumbersIntegration.ShowsHitBonus);
                Plugin.Renderer.Value = RenderMode.Vanilla;
                Frame(2);
                Assert.False(DamageNumbersIntegration.ShowsHitBonus);
                Assert.Equal(2, changes);
                Plugin.Renderer.Value = RenderMode.ScreenSpace;

                bool remote = true;
                // The remote scope is read on every hit: the grunt's hit while it returns true is
                // refused, and the brute's hit shows with a ×2 label.
                DamageNumbersIntegration.SetRemoteHitScope(() => remote);
                DamageNumbersIntegration.SetHitBonusScope(() => 2f);
                S.Hit("grunt", 10);
                remote = false;
                S.Hit("brute", 10);
                DamageNumbersIntegration.ShowResolvedHit(new ResolvedHit { Target = S.Units["grunt"], Weapon = S.Pistol, Damage = 5f, HitMultiplier = 2f });
                DamageNumbersIntegration.ShowResolvedHit(new ResolvedHit { Position = new Vector3(0f, 0f, 5f), Melee = true, Damage = 6f });
                var shown = Frame();
                Assert.Equal(3, shown.Count);
                // The brute's number is the only one past x = 1000.
                Assert.EndsWith(">10<space=0.25em><size=55%>×2</size>", shown.Single(n => n.Position.x > 1000f).Text);
                ShownNumber resolved = shown.Single(n => n.Text == "5");
                // A resolved hit on a target appears at that target's overhead point, red for its
                // ×2 multiplier.
                Near(ScreenPointOf("grunt").y, resolved.Position.y);
                Assert.Equal(Rgb(Color.red), Rgb(resolved.Color));
                // A resolved hit given only a world position appears at y = 540.
                Near(540f, shown.Single(n => n.Text == "6").Position.y);
                // Switching back to ScreenSpace raised the third change.
                Assert.Equal(3, changes);
            }
            finally
            {
                DamageNumbersIntegration.ShowsHitBonusChanged -= counted;
            }
        }

        [Fact]
        public void EnabledOffShowsNoHit()
        {
            // With the plugin disabled, neither a patched hit nor ShowResolvedHit draws anything.
            Load("General.Enabled = false");
            S.Hit("grunt", 10);
            DamageNumbersIntegration.ShowResolvedHit(new ResolvedHit { Target = S.Units["grunt"], Weapon = S.Pistol, Damage = 5f });
            Assert.Empty(Frame());
        }
    }
}

/*
 * Checks the rules beneath the jobs with the same helpers: re-entrant and throwing ReceiveDamage
 * calls, merged colour modes, the exact edges of the multiplier colour bands, which weaponless
 * player hits count, and the fallback from the game's renderer to the overlay. Rgb is imported
 * from JobTests.
 */
using System;
using System.Linq;
using PerfectRandom.Sulfur.Core.HitboxColliders;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using SulfurDamageNumbersMod.Example;
using UnityEngine;
using Xunit;
using static SulfurDamageNumbersMod.Tests.JobTests;

namespace SulfurDamageNumbersMod.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public sealed class RuleTests : PluginTest
    {
        [Fact]
        public void NestedAndThrowingReceiveDamageKeepEachHitWithItsOwnCall()
        {
            // The grunt's damageTaken handler hits the brute in the middle of the grunt's own hit.
            Load("General.DebugLog = true");
            Unit grunt = S.Units["grunt"], brute = S.Units["brute"];
            Action<Unit> nested = _ => S.Hit("brute", 7);
            grunt.damageTaken += nested;
            S.Hit("grunt", 20);
            var shown = Frame();
            // Each number sits over its own unit, so the inner call does not take over the outer
            // hit's target.
            Near(ScreenPointOf("grunt").x, shown.Single(n => n.Text == "20").Position.x);
            Near(ScreenPointOf("brute").x, shown.Single(n => n.Text == "7").Position.x);
            grunt.damageTaken -= nested;
            Frame(61);

            // The brute's handler throws; the exception reaches the caller, yet the grunt's 30
            // still shows and the failed brute hit does not.
            brute.damageTaken += _ => throw new InvalidOperationException("an on-hit effect failed");
            grunt.damageTaken += _ => Assert.Throws<InvalidOperationException>(() => S.Hit("brute", 7));
            S.Hit("grunt", 30);
            Assert.Equal("30", Assert.Single(Frame()).Text);
            Assert.Throws<InvalidOperationException>(() => S.Hit("brute", 5));
            // A hit that throws on its own adds nothing, and afterwards a direct CreateDamageLog
            // is still seen as outside ReceiveDamage.
            Assert.Single(Frame());
            grunt.CreateDamageLog(10, 100, DamageTypes.Physical, default, S.PlayerShot());
            Assert.Contains("ignore damage log outside ReceiveDamage", Log);
        }

        [Fact]
        public void MergedColourFollowsAggregateColorMode()
        {
            // The three hits merge into "33"; Frame(61) clears it before the next mode.
            Load();
            (float, float, float) ColourOf(MergedColorMode mode)
            {
                Plugin.AggregateColorMode.Value = mode;
                S.Hit("grunt", 10, Parts.Head);
                S.Hit("grunt", 10, Parts.Leg);
                S.Hit("grunt", 10, Parts.Arm);
                ShownNumber shown = Assert.Single(Frame());
                Frame(61);
                Assert.Equal("33", shown.Text);
                return Rgb(shown.Color);
            }

            // HighestMultiplier takes the head's red, LastHit the arm's yellow, and
            // DamageWeightedAverage gives orange.
            Assert.Equal(Rgb(Color.red), ColourOf(MergedColorMode.HighestMultiplier));
            Assert.Equal(Rgb(Color.yellow), ColourOf(MergedColorMode.LastHit));
            Assert.Equal((1f, 0.5f, 0f), ColourOf(MergedColorMode.DamageWeightedAverage));
        }

        [Fact]
        public void ColourBandsChangeExactlyAtTheirEdges()
        {
            // With one treated as normal: 1.5 and above is red, just above one is orange, within
            // about 0.0001 of one is white, down to 0.75 is yellow, and lower or negative values
            // are white.
            Load("Limits.MaxActiveNumbers = 1", "Display.TreatOneMultiplierAsNormal = true");
            (float, float, float) ColourOf(float multiplier)
            {
                DamageNumbersIntegration.ShowResolvedHit(new ResolvedHit { Target = S.Units["grunt"], Weapon = S.Pistol, Damage = 10f, HitMultiplier = multiplier });
                return Rgb(Assert.Single(Frame()).Color);
            }

            Assert.Equal(Rgb(Color.red), ColourOf(1.5f));
            Assert.Equal((1f, 0.5f, 0f), ColourOf(1.4999f));
            Assert.Equal((1f, 0.5f, 0f), ColourOf(1.0002f));
            Assert.Equal(Rgb(Color.white), ColourOf(1.00005f));
            Assert.Equal(Rgb(Color.white), ColourOf(0.99995f));
            Assert.Equal(Rgb(Color.yellow), ColourOf(0.9998f));
            Assert.Equal(Rgb(Color.yellow), ColourOf(0.75f));
            Assert.Equal(Rgb(Color.white), ColourOf(0.7499f));
            Assert.Equal(Rgb(Color.white), ColourOf(-2f));
        }

        [Fact]
        public void PlayerOwnedHitsWithoutAWeaponShowByTheirOwnMarker()
        {
            // Weaponless player hits show only when marked: melee and periodic status do, while a
            // plain secondary effect does not.
            Load("Display.Mode = PerHit", "Limits.EnableCrowdingProtection = false");
            DamageSourceData melee = S.PlayerShot();
            melee.sourceWeapon = null;
            melee.melee = true;
            DamageSourceData status = S.PlayerShot();
            status.sourceWeapon = null;
            status.states.isPeriodicModifier = true;
            DamageSourceData secondary = S.PlayerShot();
            secondary.sourceWeapon = null;
            S.Hit("grunt", 1, Parts.Torso, melee);
            S.Hit("grunt", 2, Parts.Torso, status);
            S.Hit("grunt", 3, Parts.Torso, secondary);
            Assert.Equal(new[] { "1", "2" }, Frame().Select(n => n.Text).OrderBy(t => t));

            // Turning secondary effects on shows the 4, but notCreatedByPlayer still hides the 5.
            Plugin.ShowPlayerOwnedSecondaryEffects.Value = true;
            S.Hit("grunt", 4, Parts.Torso, secondary);
            secondary.states.notCreatedByPlayer = true;
            S.Hit("grunt", 5, Parts.Torso, secondary);
            Assert.Equal(new[] { "1", "2", "4" }, Frame().Select(n => n.Text).OrderBy(t => t));
        }

        [Fact]
        public void VanillaFallsBackToTheOverlayWhileTheGamesRendererIsMissingOrAfterItFailed()
        {
            // With the game's prefab missing, vanilla hits fall back to the screen overlay; once
            // it is restored, they draw through the game again.
            Load("Display.Renderer = Vanilla");
            GameObject prefab = S.DamageText.damageNumberPrefab;
            S.DamageText.damageNumberPrefab = null;
            S.Hit("grunt", 10);
            Assert.Equal("screen 10", string.Join(",", Frame().Select(n => n.Renderer + " " + n.Text)));

            S.DamageText.damageNumberPrefab = prefab;
            S.Hit("brute", 11);
            Assert.Equal("vanilla 11", string.Join(",", Frame().Select(n => n.Renderer + " " + n.Text)));

            // A resolved hit with DamageType 99 makes the game's renderer fail: that hit shows
            // nothing, the renderer is disabled and logged, and later hits use the overlay.
            DamageNumbersIntegration.ShowResolvedHit(new ResolvedHit { Target = S.Units["grunt"], Weapon = S.Pistol, Damage = 12f, DamageType = 99 });
            Assert.Empty(Frame());
            Assert.Contains("damage text renderer failed and was disabled", Log);
            S.Hit("grunt", 13);
            Assert.Equal("screen 13", string.Join(",", Frame().Select(n => n.Renderer + " " + n.Text)));
        }
    }
}

/*
 * Buffers damage events reported through static entry points and, once per frame in LateUpdate,
 * turns them into pooled floating numbers drawn by a screen canvas, world-space text, both, or the
 * game's own damage text renderer. A hit enters through RegisterDamage or RegisterResolvedDamage,
 * goes to RegisterHit, and is kept either as its own PerHitEntry or merged into an AggregateEntry,
 * depending on the display mode. FlushPending sorts the buffered data by hook sequence and passes
 * each value to SpawnNumber. SpawnNumber applies jitter, row stacking, the crowding check and the
 * per-frame budget, then takes views from the pools through the Acquire methods. Per-frame
 * counters and the crowding list are keyed to Time.frameCount and reset lazily on first use in a
 * new frame. The vanilla renderer is wrapped in try/catch everywhere; its first failure disables
 * it for the process, and ResolveActiveRenderMode then maps Vanilla to ScreenSpace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SulfurDamageNumbersMod
{
    /// <summary>
    /// Persistent owner for all damage-number views.
    ///
    /// Pools are reused forever. After the configured lifetime the view is disabled and
    /// returned to the pool. No number GameObject is created or destroyed at the normal
    /// hit-spawn cadence.
    /// </summary>
    internal sealed class DamageNumberManager : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Static facade
        // ------------------------------------------------------------------

        private static DamageNumberManager _instance;

        /// <summary>
        /// Hard safety caps. The user-facing settings cannot exceed these limits.
        /// </summary>
        private const int HardMaxActiveNumbers = 256;
        /// <summary>
        /// Ceiling for the per-frame spawn budget. TryConsumeSpawnBudget clamps MaxNumbersPerFrame
        /// into 1..256, so a setting of 0 still allows one spawn per frame and 1000 allows 256.
        /// </summary>
        private const int HardMaxNumbersPerFrame = 256;

        /// <summary>
        /// Cap on simultaneously alive numbers drawn by the game's own renderer.
        /// </summary>
        private const int HardMaxActiveVanillaNumbers = 64;

        /// <summary>
        /// Every static entry point calls this first, so no separate initialisation step is needed;
        /// the manager and its pools live on one GameObject kept across scene loads.
        /// </summary>
        public static void EnsureExists()
        {
            // Unity's overloaded null check also treats a destroyed manager as absent, so a new
            // one is built after the old GameObject is gone.
            if (_instance != null) return;

            var go = new GameObject("SULFUR Damage Number Manager");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<DamageNumberManager>();
        }

        public static void Shutdown()
        {
            if (_instance == null) return;

            // The static reference is cleared before Destroy, which Unity defers to the end of the
            // frame. A later EnsureExists in the same frame therefore builds a fresh manager
            // instead of feeding the dying one, and the dying one's OnDestroy sees that _instance
            // is not itself and leaves the new reference alone.
            var instance = _instance;
            _instance = null;
            Destroy(instance.gameObject);
        }

        public static void RegisterDamage(
            Unit target,
            DamageSourceData sourceData,
            float amount,
            float hitMultiplier,
            float bonus,
            int sequence)
        {
            // Null targets are dropped before any manager is created. The hit is only buffered; it
            // shows at the next LateUpdate flush.
            if (target == null) return;

            EnsureExists();
            // Re-checked after EnsureExists; if there is still no live instance, the hit is
            // discarded.
            if (_instance != null)
                _instance.RegisterDamageInternal(target, sourceData, amount, hitMultiplier, bonus, sequence);
        }

        /// <summary>
        /// Entry point used after the final damage has been resolved. The target may be null;
        /// the supplied fallback position is then used instead.
        /// </summary>
        public static void RegisterResolvedDamage(
            Unit target,
            Vector3? fallbackPosition,
            int sourceId,
            bool melee,
            DamageTypes damageType,
            bool critical,
            float amount,
            float hitMultiplier,
            float bonus,
            int dealtFrame,
            int sequence)
        {
            // A hit with neither a target nor a position has nowhere to be drawn, so it is dropped
            // without creating the manager.
            if (target == null && !fallbackPosition.HasValue)
            {
                return;
            }

            EnsureExists();
            if (_instance == null) return;

            // Without a target, TargetId is int.MinValue plus the dealt frame (frame 500 gives
            // int.MinValue + 500), so target-less hits from one frame share one row counter in the
            // merged flush. Frame comes from dealtFrame, not from the current frame.
            _instance.RegisterHit(new DamageHit
            {
                TargetId = target != null ? target.GetInstanceID() : int.MinValue + dealtFrame,
                Frame = dealtFrame,
                Position = target != null ? GetDamagePosition(target) : fallbackPosition.Value,
                SourceId = sourceId,
                Melee = melee,
                DamageType = damageType,
                Critical = critical,
                Amount = amount,
                Multiplier = hitMultiplier,
                Bonus = bonus,
                Sequence = sequence,
            });
        }

        /// <summary>Debug number (F8) shown at a fixed screen position.</summary>
        public static void SpawnScreenTestNumber()
        {
            EnsureExists();
            if (_instance != null)
            {
                // Bypasses buffering, crowding, the frame budget and the renderer choice, and goes
                // straight to a screen view at 50% of the width and 45% of the height, coloured as
                // multiplier 0. The canvas is hidden outside the Running phase, so the number is
                // visible only there.
                _instance.SpawnScreenFixed(
                    "999",
                    new Vector2(Screen.width * 0.5f, Screen.height * 0.45f),
                    DamageNumberColor.ForMultiplier(0f)
                );
            }
        }

        // ------------------------------------------------------------------
        // Private state
        // ------------------------------------------------------------------

        /// <summary>
        /// Pending aggregate used only by the merged display mode.
        /// Only the already-computed target point and accumulated values survive until the
        /// flush at the end of this LateUpdate.
        /// </summary>
        private readonly Dictionary<AggregateKey, AggregateEntry> _aggregates =
            new Dictionary<AggregateKey, AggregateEntry>();

        /// <summary>
        /// Scratch list reused each flush, so the aggregates can be copied out, sorted and the
        /// dictionary cleared without allocating.
        /// </summary>
        private readonly List<AggregateEntry> _flushEntries = new List<AggregateEntry>();

        /// <summary>
        /// Pending records used only by <see cref="DisplayMode.PerHit"/>. Every normal hit is a
        /// separate numeric value; they are sorted by hook sequence in the flush.
        /// </summary>
        private readonly List<PerHitEntry> _perHitQueue =
            new List<PerHitEntry>();

        /// <summary>
        /// Number of per-hit spawns already placed for each spread key during the current flush. It
        /// is cleared at the start of each per-hit flush, so the spiral restarts every frame.
        /// </summary>
        private readonly Dictionary<PerHitSpreadKey, int> _perHitSpreadCounters =
            new Dictionary<PerHitSpreadKey, int>();

        /// <summary>
        /// Rows already shown per target during the current flush.
        /// </summary>
        private readonly Dictionary<int, int> _shownRowsPerTarget =
            new Dictionary<int, int>();

        /// <summary>
        /// Orders merged entries by the earliest hook sequence each one absorbed.
        /// </summary>
        private static readonly Comparison<AggregateEntry> AggregateBySequence = delegate(AggregateEntry a, AggregateEntry b)
        {
            return a.FirstSequence.CompareTo(b.FirstSequence);
        };

        /// <summary>
        /// Orders per-hit records by each hit's own sequence.
        /// </summary>
        private static readonly Comparison<PerHitEntry> PerHitBySequence = delegate(PerHitEntry a, PerHitEntry b)
        {
            return a.Sequence.CompareTo(b.Sequence);
        };

        /// <summary>
        /// Grows on demand through CreateScreenView and is never trimmed; views are retired with
        /// Stop and later reused.
        /// </summary>
        private readonly List<ScreenDamageNumberView> _screenPool =
            new List<ScreenDamageNumberView>();

        /// <summary>
        /// World-text views; grown by CreateWorldView and reused in the same way as the screen
        /// pool.
        /// </summary>
        private readonly List<DamageNumberView> _worldPool =
            new List<DamageNumberView>();

        /// <summary>
        /// Views of the game's renderer. BreakVanillaBoundary empties this list when that renderer
        /// fails.
        /// </summary>
        private readonly List<VanillaDamageNumberView> _vanillaPool =
            new List<VanillaDamageNumberView>();

        /// <summary>Screen text line height per font point, sampled from a real view.</summary>
        private float _screenLinePerPoint;

        /// <summary>World text line height per font point before scale, sampled from a real view.</summary>
        private float _worldLinePerPoint;

        /// <summary>Vanilla number line height at scale 1, sampled from a real view.</summary>
        private float _vanillaLineAtUnitScale;

        /// <summary>
        /// Kept so that gameplay phase changes can hide or show every screen number at once through
        /// the canvas, instead of touching each view.
        /// </summary>
        private Canvas _screenCanvas;
        /// <summary>
        /// Screen points that crowding checks compare against in the current frame.
        /// PrepareCrowdingPositions seeds it from the live views, and SpawnNumber appends each
        /// successful spawn. It is pre-sized to the hard active cap.
        /// </summary>
        private readonly List<Vector2> _crowdingPositions = new List<Vector2>(HardMaxActiveNumbers);

        /// <summary>
        /// Frame whose views were last copied into _crowdingPositions; -1 forces a rebuild on first
        /// use.
        /// </summary>
        private int _crowdingFrame = -1;

        /// <summary>
        /// Frame for which the spawn counters below are valid.
        /// </summary>
        private int _spawnBudgetFrame = -1;
        /// <summary>
        /// Spawns granted by TryConsumeSpawnBudget in _spawnBudgetFrame.
        /// </summary>
        private int _spawnedThisFrame;
        /// <summary>
        /// Spawns refused because the frame budget was used up.
        /// </summary>
        private int _droppedThisFrame;
        /// <summary>
        /// Spawns refused because the area was crowded.
        /// </summary>
        private int _crowdingSkippedThisFrame;
        /// <summary>
        /// The starting value of -999 lets the first debug warning pass the one-second throttle at
        /// once.
        /// </summary>
        private float _lastBudgetLogTime = -999f;
        /// <summary>
        /// Limits the full ClearAllNumbers to the first frame of a loading phase; later loading
        /// frames only drop newly buffered hits.
        /// </summary>
        private bool _clearedForLoading;

        /// <summary>The game's damage text renderer is currently usable.</summary>
        private bool _vanillaReady;

        /// <summary>The game's damage text renderer failed and stays disabled for the rest of the process.</summary>
        private bool _vanillaBoundaryBroken;

        /// <summary>Counter of vanilla spawns; its parity alternates the sign side of each number.</summary>
        private int _vanillaFlyIndex;

        /// <summary>
        /// Reused while it stays active and enabled; see GetMainCamera.
        /// </summary>
        private Camera _cachedCamera;
        /// <summary>
        /// Earliest unscaled time at which Camera.main may be queried again.
        /// </summary>
        private float _nextCameraLookupTime;
        /// <summary>
        /// Makes sure a failing debug-input read is logged only once.
        /// </summary>
        private bool _inputErrorLogged;

        /// <summary>
        /// The first screen view's font material. CreateScreenView passes it to every later screen
        /// view.
        /// </summary>
        private Material _screenSharedMaterial;
        /// <summary>
        /// The first world view's font material, shared in the same way by CreateWorldView.
        /// </summary>
        private Material _worldSharedMaterial;

        /// <summary>
        /// Effective renderer that ApplyRendererSelectionIfChanged last acted on.
        /// </summary>
        private RenderMode _lastAppliedRenderMode;
        /// <summary>
        /// Tells "never applied" apart from the enum's default value, so the first frame always
        /// applies a selection.
        /// </summary>
        private bool _hasAppliedRenderMode;
        /// <summary>
        /// Roots are created lazily as children of this manager, so they are destroyed together
        /// with it.
        /// </summary>
        private RectTransform _screenRoot;
        private Transform _worldRoot;
        private Transform _vanillaRoot;

        private void Update()
        {
            // Debug spawn: always spawns something when F8 is enabled, even if Enabled=false.
            if (!Plugin.DebugSpawnTestOnF8.Value)
                return;

            try
            {
                // Input.GetKeyDown can throw when the legacy input manager is not active; the
                // catch below turns that into a single warning.
                if (Input.GetKeyDown(KeyCode.F8))
                {
                    SpawnScreenTestNumber();

                    if (Plugin.DebugLog.Value)
                        Plugin.Log.LogInfo("[DamageNumbers] F8 test number spawned.");
                }
            }
            catch (Exception exception)
            {
                // If the legacy input bridge is unavailable, keep the mod's runtime alive
                // and simply leave the development key disabled.
                if (!_inputErrorLogged)
                {
                    _inputErrorLogged = true;
                    Plugin.Log.LogWarning("[DamageNumbers] F8 debug input is unavailable: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Normal hit path. Called only by patch postfixes.
        /// </summary>
        private void RegisterDamageInternal(
            Unit target,
            DamageSourceData sourceData,
            float amount,
            float hitMultiplier,
            float bonus,
            int sequence)
        {
            // Frame is the current frame and the position is the target point at registration
            // time; the source fields come from the hook's DamageSourceData.
            RegisterHit(new DamageHit
            {
                TargetId = target.GetInstanceID(),
                Frame = Time.frameCount,
                Position = GetDamagePosition(target),
                SourceId = DamageHit.SourceIdOf(sourceData),
                Melee = sourceData.melee,
                DamageType = sourceData.damageType,
                Critical = sourceData.isCritical,
                Amount = amount,
                Multiplier = hitMultiplier,
                Bonus = bonus,
                Sequence = sequence,
            });
        }

        private void RegisterHit(DamageHit hit)
        {
            // The display mode is read for each hit. If it changes in the middle of a frame, data
            // can sit in both buffers, and FlushPending drains both.
            if (Plugin.Mode.Value == DisplayMode.PerHit)
            {
                // Stores only numeric display data; target id and frame are not kept. SpreadKey
                // groups hits for the spiral offset in the flush.
                _perHitQueue.Add(new PerHitEntry
                {
                    Position = hit.Position,
                    Amount = hit.Amount,
                    Multiplier = hit.Multiplier,
                    Bonus = hit.Bonus,
                    DamageType = hit.DamageType,
                    Critical = hit.Critical,
                    SpreadKey = PerHitSpreadKey.Create(hit),
                    Sequence = hit.Sequence,
                });
                return;
            }

            // Hits whose AggregateKey.Create results are equal are merged into one number.
            AggregateKey key = AggregateKey.Create(hit);
            AggregateEntry entry;

            if (!_aggregates.TryGetValue(key, out entry))
            {
                // A new entry starts at zero and is then filled by the same accumulation as later
                // hits. Because HighestMultiplier and HighestBonus start at 0, negative values
                // never replace them.
                entry = new AggregateEntry
                {
                    Amount = 0f,
                    Position = hit.Position,
                    HighestMultiplier = 0f,
                    LastMultiplier = 0f,
                    WeightedMultiplierSum = 0f,
                    HighestBonus = 0f,
                    DamageType = hit.DamageType,
                    AnyCritical = false,
                    TargetId = hit.TargetId,
                    FirstSequence = hit.Sequence
                };
            }

            // Amounts add up as given; hits of 10 and 15 show as 25.
            entry.Amount += hit.Amount;

            // Position is refreshed to the most recent known target point so a pending
            // number follows a moving target.
            entry.Position = hit.Position;
            // LastMultiplier is the multiplier of the most recently registered hit, not of the
            // highest sequence.
            entry.LastMultiplier = hit.Multiplier;
            entry.AnyCritical = entry.AnyCritical || hit.Critical;
            // Negative multipliers and amounts count as zero here. For hits of (10, x2) and (30,
            // x1), the sum is 20 + 30 = 50, and DamageWeightedAverage later divides it by Amount
            // 40 to get 1.25.
            entry.WeightedMultiplierSum +=
                Mathf.Max(0f, hit.Multiplier) *
                Mathf.Max(0f, hit.Amount);

            if (hit.Multiplier > entry.HighestMultiplier)
                entry.HighestMultiplier = hit.Multiplier;

            if (hit.Bonus > entry.HighestBonus)
                entry.HighestBonus = hit.Bonus;

            // Keep the earliest patch call in the combined value.
            if (hit.Sequence < entry.FirstSequence)
                entry.FirstSequence = hit.Sequence;

            // AggregateEntry is a struct, so the modified copy has to be written back; without
            // this every accumulation would be lost.
            _aggregates[key] = entry;
        }

        /// <summary>
        /// End-of-frame coordinator: vanilla availability, loading cleanup,
        /// per-frame flush, renderer selection, active caps and view ticks.
        /// </summary>
        private void LateUpdate()
        {
            // A manager that is not the registered instance does nothing, for example one pending
            // destruction after Shutdown.
            if (_instance != this)
            {
                return;
            }

            // Readiness is refreshed first, so the hit-bonus flag and every later render-mode
            // resolution in this frame see the current state. The bonus is reported as shown only
            // when the mod is enabled and the effective renderer is not Vanilla, because
            // SpawnVanilla does not draw the bonus.
            UpdateVanillaAvailability();
            DamageNumbersIntegration.SetShowsHitBonus(Plugin.Enabled.Value &&
                ResolveActiveRenderMode() != RenderMode.Vanilla);

            GameplayPhase phase = GameStateProbe.Read();
            // Outside the Running phase, loading included, the overlay is hidden. Outside loading,
            // numbers keep ticking and expiring.
            SetScreenCanvasVisible(phase == GameplayPhase.Running);
            // During loading the method returns before the flush and before any view tick. The
            // first loading frame stops every view; later loading frames only discard what was
            // buffered since then.
            if (phase == GameplayPhase.Loading)
            {
                if (!_clearedForLoading)
                {
                    _clearedForLoading = true;
                    ClearAllNumbers();
                }
                else
                {
                    _aggregates.Clear();
                    _perHitQueue.Clear();
                }

                return;
            }

            // Re-armed as soon as loading ends, so the next loading phase clears again.
            _clearedForLoading = false;

            // The flush runs before the renderer-selection pass. Both read the same effective
            // mode, so new numbers appear only in renderers that stay visible.
            FlushPending();

            ApplyRendererSelectionIfChanged();

            // The Acquire methods already cap the pools at spawn time; this pass catches a lowered
            // MaxActiveNumbers setting by stopping the oldest numbers until each pool is within
            // its limit. The vanilla pool uses its lower cap.
            int maxActive = GetMaxActiveNumbers();
            EnforcePoolLimit(_screenPool, maxActive);
            EnforcePoolLimit(_worldPool, maxActive);
            EnforcePoolLimit(_vanillaPool, GetMaxActiveVanillaNumbers());

            // This can be null while there is no main camera or while a lookup is throttled; the
            // views receive it as it is.
            Camera camera = GetMainCamera();
            // Scaled game time is what every view tick receives.
            float now = Time.time;

            for (int i = 0; i < _screenPool.Count; i++)
            {
                ScreenDamageNumberView view = _screenPool[i];
                // Only active views are ticked; inactive pooled views cost one flag check each.
                if (view.IsActive)
                    view.Tick(camera, now, Plugin.ScreenFloatSpeed.Value);
            }

            for (int i = 0; i < _worldPool.Count; i++)
            {
                DamageNumberView view = _worldPool[i];
                if (view.IsActive)
                    view.Tick(camera, now);
            }

            // Wrapped separately, so a native failure cannot stop the screen and world pools from
            // ticking.
            TickVanillaPool(camera, now);

            // Runs last, after all of this frame's spawns have been counted.
            MaybeLogDroppedBudget();
        }

        /// <summary>Updates whether vanilla rendering is currently available.</summary>
        private void UpdateVanillaAvailability()
        {
            // When the renderer is broken or not selected, readiness is forced to false without
            // polling the game, and ResolveActiveRenderMode then resolves Vanilla to ScreenSpace.
            if (_vanillaBoundaryBroken || Plugin.Renderer.Value != RenderMode.Vanilla)
            {
                _vanillaReady = false;
                return;
            }

            try
            {
                // Poll runs before IsReady is read; any exception from either permanently disables
                // the vanilla path.
                VanillaDamageText.Poll();
                _vanillaReady = VanillaDamageText.IsReady;
            }
            catch (Exception exception)
            {
                BreakVanillaBoundary(exception);
            }
        }

        /// <summary>
        /// Frame tick for the active vanilla views. A throw from the native component disables
        /// only that renderer.
        /// </summary>
        private void TickVanillaPool(Camera camera, float now)
        {
            // An empty pool skips the try block entirely.
            if (_vanillaPool.Count == 0)
            {
                return;
            }

            try
            {
                // One throwing view stops the loop for this frame and disables the whole vanilla
                // renderer.
                for (int i = 0; i < _vanillaPool.Count; i++)
                {
                    VanillaDamageNumberView view = _vanillaPool[i];
                    if (view.IsActive)
                        view.Tick(camera, now);
                }
            }
            catch (Exception exception)
            {
                BreakVanillaBoundary(exception);
            }
        }

        /// <summary>Falls back to ScreenSpace for the rest of the process after a native-render failure.</summary>
        private void BreakVanillaBoundary(Exception e)
        {
            // Readiness is cleared on every call; only the first call tears down and logs.
            _vanillaReady = false;
            if (_vanillaBoundaryBroken)
            {
                return;
            }

            _vanillaBoundaryBroken = true;
            // The pool list is emptied and the root is destroyed; Unity destroys the root's child
            // objects along with it, and those are where TryCreate was given the root. Later
            // AcquireVanillaView calls return null because of the broken flag.
            _vanillaPool.Clear();
            if (_vanillaRoot != null)
            {
                Destroy(_vanillaRoot.gameObject);
                _vanillaRoot = null;
            }

            // The warning is logged once per process and includes the full exception text.
            Plugin.Log.LogWarning("[DamageNumbers] The game's " +
                "damage text renderer failed and was disabled; Renderer=Vanilla falls back to " +
                "ScreenSpace. " + e);
        }

        /// <summary>
        /// Flushes all pending values exactly once. Both modes are sorted by hook sequence,
        /// so the order is deterministic.
        /// </summary>
        private void FlushPending()
        {
            // The early exit keeps _shownRowsPerTarget untouched on frames with nothing to show.
            if (_perHitQueue.Count == 0 && _aggregates.Count == 0)
            {
                return;
            }

            // Row counts cover only this flush, so numbers stack only against entries flushed in
            // the same frame.
            _shownRowsPerTarget.Clear();

            if (_perHitQueue.Count > 0)
            {
                // Spread counters are reset with each per-hit flush, so the first hit of every key
                // in a frame sits at its base point.
                _perHitQueue.Sort(PerHitBySequence);
                _perHitSpreadCounters.Clear();

                // Repeated hits on the same key get a golden-angle spread offset so they do not
                // spawn at exactly the same point.
                for (int i = 0; i < _perHitQueue.Count; i++)
                {
                    PerHitEntry entry = _perHitQueue[i];
                    PerHitSpreadOffset spread = GetNextPerHitSpread(entry.SpreadKey);
                    // Per-hit numbers use random jitter plus the spread offset, always use stack
                    // row 0 and never update _shownRowsPerTarget. Crowding protection still
                    // applies to them.
                    SpawnNumber(
                        entry.Position,
                        entry.Amount,
                        entry.Multiplier,
                        entry.Bonus,
                        entry.DamageType,
                        entry.Critical,
                        true,
                        spread.WorldOffset,
                        spread.ScreenOffset,
                        0,
                        true
                    );
                }

                _perHitQueue.Clear();
            }

            if (_aggregates.Count > 0)
            {
                // Detach the aggregation map before any SpawnNumber call.
                _flushEntries.Clear();
                foreach (KeyValuePair<AggregateKey, AggregateEntry> pair in _aggregates)
                {
                    _flushEntries.Add(pair.Value);
                }
                _aggregates.Clear();
                // After sorting, entries spawn in order of their earliest hook call, which decides
                // who gets the lower stacking rows.
                _flushEntries.Sort(AggregateBySequence);

                for (int i = 0; i < _flushEntries.Count; i++)
                {
                    AggregateEntry entry = _flushEntries[i];
                    // Row index for this target: the first entry that spawns gets row 0, the next
                    // row 1, and so on.
                    int priorRows;
                    if (!_shownRowsPerTarget.TryGetValue(entry.TargetId, out priorRows))
                    {
                        priorRows = 0;
                    }

                    // Merged numbers get no random jitter and no extra offsets, so stacking is
                    // their only displacement. The colour multiplier comes from the configured
                    // merged colour mode.
                    bool spawned = SpawnNumber(
                        entry.Position,
                        entry.Amount,
                        ResolveAggregateMultiplier(entry),
                        entry.HighestBonus,
                        entry.DamageType,
                        entry.AnyCritical,
                        false,
                        Vector3.zero,
                        Vector2.zero,
                        priorRows,
                        true
                    );

                    // A refused spawn (crowded, over budget, no view) takes no row. With three
                    // entries on one target and the second one crowded, the others use rows 0 and
                    // 1.
                    if (spawned)
                        _shownRowsPerTarget[entry.TargetId] = priorRows + 1;
                }

                _flushEntries.Clear();
            }
        }

        /// <summary>Spawns one number in the active renderer(s); returns whether anything was shown.</summary>
        private bool SpawnNumber(
            Vector3 position,
            float amount,
            float hitMultiplier,
            float bonus,
            DamageTypes damageType,
            bool critical,
            bool useJitter,
            Vector3 extraWorldJitter,
            Vector2 extraScreenJitter,
            int stackRow,
            bool applyCrowding)
        {
            // Counters are reset before this frame's crowding skips or budget use are counted.
            EnsureFrameCounters();

            // Both enables the screen and world paths together; Vanilla comes out here only while
            // the game's renderer is ready.
            RenderMode renderer = ResolveActiveRenderMode();

            bool renderScreen = renderer == RenderMode.ScreenSpace ||
                                renderer == RenderMode.Both;
            bool renderWorld = renderer == RenderMode.WorldTextMeshPro ||
                               renderer == RenderMode.Both;
            bool renderVanilla = renderer == RenderMode.Vanilla;

            Vector3 worldJitter = extraWorldJitter;
            Vector2 screenJitter = extraScreenJitter;

            // World jitter is a random point in a circle on the horizontal XZ plane with radius
            // RandomJitter; screen jitter is a pixel offset inside a circle of radius
            // ScreenJitter.
            if (useJitter)
            {
                if (Plugin.RandomJitter.Value > 0f)
                {
                    Vector2 circle = UnityEngine.Random.insideUnitCircle * Plugin.RandomJitter.Value;
                    worldJitter += new Vector3(circle.x, 0f, circle.y);
                }

                if (Plugin.ScreenJitter.Value > 0f)
                    screenJitter += UnityEngine.Random.insideUnitCircle * Plugin.ScreenJitter.Value;
            }

            Vector3 worldStackOffset = Vector3.zero;
            Vector3 vanillaStackOffset = Vector3.zero;
            // Each row moves the number up by one line. With a 20-pixel screen line, row 2 adds 40
            // pixels to the screen y offset, which points up in Unity screen coordinates.
            if (stackRow > 0)
            {
                // Stack further numbers for the same target upward by one line per row.
                if (renderScreen)
                {
                    screenJitter.y += stackRow * GetScreenLineHeight();
                }

                if (renderWorld)
                {
                    worldStackOffset = Vector3.up *
                                       (stackRow * GetWorldLineHeight());
                }

                if (renderVanilla)
                {
                    vanillaStackOffset = Vector3.up * (stackRow * GetVanillaLineHeight());
                }
            }

            // Crowding is judged by where the numbers can actually be read. Only a mode with no
            // screen representation falls back to this world point's own screen image.
            bool hasCrowdedScreenPosition = false;
            Vector2 crowdedScreenPosition;
            if (applyCrowding && Plugin.EnableCrowdingProtection.Value)
            {
                // In screen modes, the point checked is the projected base position plus screen
                // jitter, because that is where the screen view is placed; world jitter is ignored
                // there. World-only and vanilla modes project the final world point, including
                // their own stack offset.
                hasCrowdedScreenPosition = renderScreen
                    ? TryGetCrowdingScreenPosition(position, screenJitter, out crowdedScreenPosition)
                    : TryGetCrowdingScreenPosition(
                        position + worldJitter + (renderVanilla ? vanillaStackOffset : worldStackOffset),
                        Vector2.zero,
                        out crowdedScreenPosition);

                // A crowded spawn is counted and refused before any budget is consumed. A point
                // that cannot be projected skips the check and is allowed.
                if (hasCrowdedScreenPosition && IsAreaCrowded(crowdedScreenPosition))
                {
                    _crowdingSkippedThisFrame++;
                    return false;
                }
            }
            else
            {
                crowdedScreenPosition = Vector2.zero;
            }

            // Checked before the budget, so a refused vanilla spawn uses no budget slot.
            if (renderVanilla && !_vanillaReady)
            {
                return false;
            }

            // The budget is consumed before a view is acquired, so a spawn that then fails to get
            // a view still uses its slot.
            if (!TryConsumeSpawnBudget())
            {
                return false;
            }

            string displayText;
            Color displayColor;
            bool spawned;

            if (renderVanilla)
            {
                // The vanilla path takes no bonus and no screen jitter; it receives only the
                // rounded amount, colour and final world point.
                spawned = SpawnVanilla(
                    amount,
                    hitMultiplier,
                    damageType,
                    critical,
                    position + worldJitter + vanillaStackOffset
                );
            }
            else
            {
                // Text and colour are built once and shared when both screen and world renderers
                // draw.
                displayText = DamageNumberText.WithBonus(FormatDamage(amount), bonus);
                displayColor = DamageNumberColor.ForMultiplier(hitMultiplier);
                spawned = false;

                if (renderScreen)
                {
                    // The result is true if at least one renderer drew the number.
                    spawned |= SpawnScreenWorld(
                        displayText,
                        position,
                        screenJitter,
                        displayColor
                    );
                }

                if (renderWorld)
                {
                    // The world view gets its base position and the combined jitter and stack
                    // offset as separate arguments.
                    spawned |= SpawnWorld(
                        displayText,
                        position,
                        worldJitter + worldStackOffset,
                        displayColor
                    );
                }
            }

            // Only numbers that were actually shown, and that had a crowding point, are added, so
            // later spawns in the same frame count them.
            if (spawned && hasCrowdedScreenPosition)
            {
                _crowdingPositions.Add(crowdedScreenPosition);
            }

            return spawned;
        }

        /// <summary>
        /// Screen line height: per-point value sampled once from a view, times the screen font size.
        /// </summary>
        private float GetScreenLineHeight()
        {
            // Measured lazily. With an empty pool, a view is created just to measure and stays in
            // the pool as an inactive view. A value of 0 is not cached, so the measurement is
            // retried on the next call.
            if (_screenLinePerPoint <= 0f)
            {
                ScreenDamageNumberView sample = _screenPool.Count > 0
                    ? _screenPool[0]
                    : CreateScreenView();
                if (sample != null)
                {
                    _screenLinePerPoint = sample.LineHeightPerPoint;
                }
            }

            // The font size is floored at 8 points, matching the size used when screen views are
            // played.
            return _screenLinePerPoint * Mathf.Max(8, Plugin.ScreenFontSize.Value);
        }

        /// <summary>
        /// World line height: per-point value sampled once from a view, times font size and world scale.
        /// </summary>
        private float GetWorldLineHeight()
        {
            // Measured the same way as the screen line, including creating a pooled view if none
            // exists yet.
            if (_worldLinePerPoint <= 0f)
            {
                DamageNumberView sample = _worldPool.Count > 0
                    ? _worldPool[0]
                    : CreateWorldView();
                if (sample != null)
                {
                    _worldLinePerPoint = sample.LineHeightPerPoint;
                }
            }

            // Unlike the screen path, font size and world scale are not floored here.
            return _worldLinePerPoint * Plugin.FontSize.Value * Plugin.WorldScale.Value;
        }

        /// <summary>
        /// Vanilla line height: sampled once from an existing view, then scaled by the live
        /// VanillaScale factor.
        /// </summary>
        private float GetVanillaLineHeight()
        {
            // Sampled only when a vanilla view already exists. Until then this returns 0, so
            // vanilla rows are not offset. A failure while reading disables the vanilla renderer.
            if (_vanillaLineAtUnitScale <= 0f && _vanillaPool.Count > 0)
            {
                try
                {
                    _vanillaLineAtUnitScale = _vanillaPool[0].LineHeightAtUnitScale;
                }
                catch (Exception exception)
                {
                    BreakVanillaBoundary(exception);
                }
            }

            // The scale is floored at 0.01; the line height itself is cached once and not
            // resampled.
            return _vanillaLineAtUnitScale * Mathf.Max(0.01f, Plugin.VanillaScale.Value);
        }

        private bool SpawnScreenWorld(string text,
            Vector3 worldPosition, Vector2 jitter, Color color)
        {
            // A null view means no number was shown, which SpawnNumber treats as a failed spawn.
            ScreenDamageNumberView view = AcquireScreenView();
            if (view == null)
                return false;

            // Lifetime is floored at 0.05 seconds and font size at 8 points, the same floors
            // SpawnScreenFixed uses.
            view.PlayWorld(
                text,
                worldPosition,
                jitter,
                Mathf.Max(0.05f, Plugin.Lifetime.Value),
                Mathf.Max(8, Plugin.ScreenFontSize.Value),
                color
            );
            return true;
        }

        private void SpawnScreenFixed(string text, Vector2 screenPosition, Color color)
        {
            ScreenDamageNumberView view = AcquireScreenView();
            if (view == null)
                return;

            view.PlayFixed(
                text,
                screenPosition,
                Mathf.Max(0.05f, Plugin.Lifetime.Value),
                Mathf.Max(8, Plugin.ScreenFontSize.Value),
                color
            );
        }

        private bool SpawnWorld(string text, Vector3 worldPosition, Vector3 jitter, Color color)
        {
            DamageNumberView view = AcquireWorldView();
            if (view == null)
                return false;

            // Lifetime is floored at 0.05 seconds; float speed, scale and font size are passed on
            // unchanged.
            view.Play(
                text,
                worldPosition,
                jitter,
                Mathf.Max(0.05f, Plugin.Lifetime.Value),
                Plugin.FloatSpeed.Value,
                Plugin.WorldScale.Value,
                Plugin.FontSize.Value,
                color
            );
            return true;
        }

        /// <summary>
        /// Spawns one real vanilla number through the game's own renderer. The caller has
        /// already enforced the frame caps. Any unexpected failure disables only the
        /// native renderer for the rest of the process.
        /// </summary>
        private bool SpawnVanilla(
            float amount,
            float hitMultiplier,
            DamageTypes damageType,
            bool critical,
            Vector3 worldPosition)
        {
            try
            {
                // Acquiring happens inside the try, because creating or recycling native views can
                // throw too.
                VanillaDamageNumberView view = AcquireVanillaView();
                if (view == null)
                {
                    return false;
                }

                // The colour comes either from the game's per-damage-type colour or from the same
                // multiplier colour the other renderers use.
                Color color = Plugin.VanillaUseDamageTypeColors.Value
                    ? VanillaDamageText.GetDamageTypeColor(damageType)
                    : DamageNumberColor.ForMultiplier(hitMultiplier);
                // Vanilla numbers are always whole and at least 1: 0.4 rounds to 0 and shows as 1,
                // and so does any negative amount.
                int roundedAmount = Mathf.Max(1, Mathf.RoundToInt(amount));

                // The counter is incremented before its parity is taken, so the first vanilla
                // number has index 1 and is not right-signed; after that the side alternates.
                _vanillaFlyIndex++;
                bool rightSigned = (_vanillaFlyIndex % 2) == 0;

                view.Play(
                    roundedAmount,
                    color,
                    worldPosition,
                    Plugin.VanillaScale.Value,
                    rightSigned,
                    critical
                );
                return true;
            }
            catch (Exception exception)
            {
                BreakVanillaBoundary(exception);
                return false;
            }
        }

        private void SetScreenCanvasVisible(bool visible)
        {
            // Writes only on a change, so per-frame calls do not touch the canvas when nothing
            // changes.
            if (_screenCanvas != null && _screenCanvas.enabled != visible)
            {
                _screenCanvas.enabled = visible;
            }
        }

        /// <summary>
        /// Stops every view but keeps the pools for reuse, and drops everything buffered.
        /// </summary>
        private void ClearAllNumbers()
        {
            _aggregates.Clear();
            _perHitQueue.Clear();
            _flushEntries.Clear();

            for (int i = 0; i < _screenPool.Count; i++)
                _screenPool[i].Stop();

            for (int i = 0; i < _worldPool.Count; i++)
                _worldPool[i].Stop();

            if (_vanillaPool.Count > 0)
            {
                try
                {
                    // Stopping native views can throw; the first failure disables the vanilla
                    // renderer.
                    for (int i = 0; i < _vanillaPool.Count; i++)
                        _vanillaPool[i].Stop();
                }
                catch (Exception exception)
                {
                    BreakVanillaBoundary(exception);
                }
            }
        }

        /// <summary>
        /// Configured renderer, except that Vanilla falls back to ScreenSpace while the
        /// game's renderer is not ready.
        /// </summary>
        private RenderMode ResolveActiveRenderMode()
        {
            // Called several times per frame. Because BreakVanillaBoundary can clear readiness
            // mid-frame, later calls in the same frame may already return ScreenSpace.
            RenderMode renderer = Plugin.Renderer.Value;

            if (renderer == RenderMode.Vanilla && !_vanillaReady)
            {
                return RenderMode.ScreenSpace;
            }

            return renderer;
        }

        private VanillaDamageNumberView AcquireVanillaView()
        {
            if (_vanillaBoundaryBroken)
            {
                return null;
            }

            // Without the game's prefab, no vanilla view can be created, so the spawn fails.
            GameObject prefab = VanillaDamageText.TextPrefab;
            if (prefab == null)
            {
                return null;
            }

            EnsureVanillaRoot();

            int maxActive = GetMaxActiveVanillaNumbers();
            VanillaDamageNumberView inactive = null;
            VanillaDamageNumberView oldestActive = null;
            int activeCount = 0;

            // One pass finds the first inactive view, counts the active ones and finds the one
            // with the earliest StartTime.
            for (int i = 0; i < _vanillaPool.Count; i++)
            {
                VanillaDamageNumberView view = _vanillaPool[i];
                if (!view.IsActive)
                {
                    if (inactive == null)
                        inactive = view;
                    continue;
                }

                activeCount++;
                if (oldestActive == null || view.StartTime < oldestActive.StartTime)
                    oldestActive = view;
            }

            // Below the cap, an idle view is reused before a new one is created. TryCreate
            // returning null counts as a failed spawn, and the pool is left unchanged.
            if (activeCount < maxActive)
            {
                if (inactive != null)
                    return inactive;

                VanillaDamageNumberView created = VanillaDamageNumberView.TryCreate(
                    _vanillaRoot,
                    prefab
                );
                if (created == null)
                    return null;

                _vanillaPool.Add(created);
                return created;
            }

            // At the cap, the oldest number is stopped and reused. With a cap of 3 and three live
            // numbers started at 1.0, 1.2 and 1.5 seconds, the one from 1.0 is recycled.
            if (oldestActive != null)
            {
                oldestActive.Stop();
                return oldestActive;
            }

            return inactive;
        }

        private ScreenDamageNumberView AcquireScreenView()
        {
            // The root exists before any view is created, because CreateScreenView parents new
            // views to it.
            EnsureScreenRoot();

            int maxActive = GetMaxActiveNumbers();

            ScreenDamageNumberView inactive = null;
            ScreenDamageNumberView oldestActive = null;
            int activeCount = 0;

            for (int i = 0; i < _screenPool.Count; i++)
            {
                ScreenDamageNumberView view = _screenPool[i];

                if (!view.IsActive)
                {
                    if (inactive == null)
                        inactive = view;

                    continue;
                }

                activeCount++;

                if (oldestActive == null || view.StartTime < oldestActive.StartTime)
                    oldestActive = view;
            }

            // Below the configured maximum, reuse an inactive view or grow the pool.
            if (activeCount < maxActive)
            {
                if (inactive != null)
                    return inactive;

                return CreateScreenView();
            }

            // At the cap: stop the oldest active number and reuse it.
            if (oldestActive != null)
            {
                oldestActive.Stop();
                return oldestActive;
            }

            return inactive;
        }

        /// <summary>
        /// The first view is built with no shared material. Its own font material then becomes the
        /// shared one and is set back on it, so every later view is built with that same material.
        /// </summary>
        private ScreenDamageNumberView CreateScreenView()
        {
            EnsureScreenRoot();

            var view = new ScreenDamageNumberView(_screenRoot, _screenSharedMaterial);

            if (_screenSharedMaterial == null)
            {
                _screenSharedMaterial = view.FontSharedMaterial;
                view.SetSharedMaterial(_screenSharedMaterial);
            }

            _screenPool.Add(view);
            return view;
        }

        private DamageNumberView CreateWorldView()
        {
            EnsureWorldRoot();

            // Same material-sharing rule as CreateScreenView, applied to world views.
            var view = new DamageNumberView(_worldRoot, _worldSharedMaterial);

            if (_worldSharedMaterial == null)
            {
                _worldSharedMaterial = view.FontSharedMaterial;
                view.SetSharedMaterial(_worldSharedMaterial);
            }

            _worldPool.Add(view);
            return view;
        }

        /// <summary>
        /// Same selection rule as AcquireScreenView: reuse an idle view or grow below the cap, and
        /// recycle the oldest live view at the cap.
        /// </summary>
        private DamageNumberView AcquireWorldView()
        {
            EnsureWorldRoot();
            int maxActive = GetMaxActiveNumbers();

            DamageNumberView inactive = null;
            DamageNumberView oldestActive = null;
            int activeCount = 0;

            for (int i = 0; i < _worldPool.Count; i++)
            {
                DamageNumberView view = _worldPool[i];

                if (!view.IsActive)
                {
                    if (inactive == null)
                        inactive = view;

                    continue;
                }

                activeCount++;

                if (oldestActive == null || view.StartTime < oldestActive.StartTime)
                    oldestActive = view;
            }

            if (activeCount < maxActive)
            {
                if (inactive != null)
                    return inactive;

                return CreateWorldView();
            }

            if (oldestActive != null)
            {
                oldestActive.Stop();
                return oldestActive;
            }

            return inactive;
        }

        /// <summary>
        /// Caches Camera.main and looks it up again at most every 0.5 seconds.
        /// </summary>
        private Camera GetMainCamera()
        {
            // While the cached camera is usable, it is returned without any lookup.
            if (_cachedCamera != null && _cachedCamera.isActiveAndEnabled)
                return _cachedCamera;

            float now = Time.unscaledTime;

            // Between lookups this returns null, so crowding checks are skipped and views tick
            // with no camera for up to half a second.
            if (now < _nextCameraLookupTime)
                return null;

            // Unscaled time keeps the 0.5-second throttle working when the game is paused or
            // slowed.
            _nextCameraLookupTime = now + 0.5f;
            _cachedCamera = Camera.main;

            return _cachedCamera;
        }

        private bool TryGetCrowdingScreenPosition(
            Vector3 worldPosition,
            Vector2 screenJitter,
            out Vector2 screenPosition)
        {
            Camera camera = GetMainCamera();
            // Called even without a camera, so the previous frame's crowding points are always
            // discarded on the first call of a new frame.
            PrepareCrowdingPositions(camera);

            if (camera == null)
            {
                screenPosition = Vector2.zero;
                return false;
            }

            Vector3 projected = camera.WorldToScreenPoint(worldPosition);
            // A point at or behind the camera plane has no usable screen position, so the crowding
            // check is skipped for it.
            if (projected.z <= 0f)
            {
                screenPosition = Vector2.zero;
                return false;
            }

            // The candidate is judged at its jittered screen anchor.
            screenPosition = new Vector2(projected.x, projected.y) + screenJitter;
            return true;
        }

        /// <summary>
        /// Rebuilt only on the first call of each frame; after that, only SpawnNumber appends to
        /// the list.
        /// </summary>
        private void PrepareCrowdingPositions(Camera camera)
        {
            int frame = Time.frameCount;
            if (_crowdingFrame == frame)
            {
                return;
            }

            _crowdingFrame = frame;
            _crowdingPositions.Clear();

            if (camera == null)
            {
                return;
            }

            // The live views that are compared against are those of the current effective
            // renderer.
            RenderMode renderer = ResolveActiveRenderMode();
            if (renderer == RenderMode.Vanilla)
            {
                try
                {
                    for (int i = 0; i < _vanillaPool.Count; i++)
                    {
                        VanillaDamageNumberView view = _vanillaPool[i];
                        if (!view.IsActive)
                        {
                            continue;
                        }

                        Vector3 projected = camera.WorldToScreenPoint(
                            view.CurrentWorldPosition
                        );
                        // Vanilla views behind the camera are left out of the crowding points.
                        if (projected.z > 0f)
                        {
                            _crowdingPositions.Add(new Vector2(
                                projected.x,
                                projected.y
                            ));
                        }
                    }
                }
                catch (Exception exception)
                {
                    BreakVanillaBoundary(exception);
                }
                return;
            }

            // Screen-space numbers are the readable artifact in ScreenSpace and Both.
            // Pure-world mode projects its own three-dimensional anchor.
            if (renderer == RenderMode.ScreenSpace || renderer == RenderMode.Both)
            {
                for (int i = 0; i < _screenPool.Count; i++)
                {
                    ScreenDamageNumberView view = _screenPool[i];
                    // Screen views count only while active and visible, using the screen position
                    // they report themselves.
                    if (view.IsActive && view.IsVisible)
                    {
                        _crowdingPositions.Add(view.CurrentScreenPosition);
                    }
                }
                return;
            }

            // World-only mode: each active world view's current position is projected.
            for (int i = 0; i < _worldPool.Count; i++)
            {
                DamageNumberView view = _worldPool[i];
                if (!view.IsActive)
                {
                    continue;
                }

                Vector3 projected = camera.WorldToScreenPoint(view.CurrentWorldPosition);
                if (projected.z > 0f)
                {
                    _crowdingPositions.Add(new Vector2(projected.x, projected.y));
                }
            }
        }

        private bool IsAreaCrowded(Vector2 screenPosition)
        {
            // The radius is clamped to 8..120 pixels and the limit to 1..32. With a radius of 40
            // and a limit of 3, existing points 10, 30 and 50 pixels away give two within range,
            // so the area is not crowded.
            float radius = Mathf.Clamp(Plugin.CrowdingRadius.Value, 8f, 120f);
            float radiusSquared = radius * radius;
            int maximum = Mathf.Clamp(Plugin.MaxNearbyNumbers.Value, 1, 32);
            int count = 0;

            for (int i = 0; i < _crowdingPositions.Count; i++)
            {
                if ((_crowdingPositions[i] - screenPosition).sqrMagnitude > radiusSquared)
                    continue;

                count++;
                // Returns as soon as the limit is reached instead of counting every point.
                if (count >= maximum)
                    return true;
            }

            return false;
        }

        private void EnsureScreenRoot()
        {
            if (_screenRoot != null)
                return;

            // The canvas, with its rect transform and scaler, is created as a child of the
            // manager, so it lives and dies with it.
            var canvasGO = new GameObject(
                "SULFUR Damage Numbers Canvas",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(UnityEngine.UI.CanvasScaler)
            );

            canvasGO.transform.SetParent(transform, false);

            var canvas = canvasGO.GetComponent<Canvas>();
            // Overlay mode with a constant pixel scale of 1 means screen offsets, jitter and line
            // heights are in real screen pixels.
            canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 32760;

            var scaler = canvasGO.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;

            _screenRoot = canvasGO.GetComponent<RectTransform>();
            _screenCanvas = canvas;

            // The canvas starts visible only when the game is currently in the Running phase.
            canvas.enabled = GameStateProbe.Read() == GameplayPhase.Running;
        }

        private void EnsureWorldRoot()
        {
            if (_worldRoot != null)
                return;

            var root = new GameObject("SULFUR Damage Numbers World Pool");
            root.transform.SetParent(transform, false);
            _worldRoot = root.transform;
        }

        private void EnsureVanillaRoot()
        {
            if (_vanillaRoot != null)
                return;

            var root = new GameObject("SULFUR Damage Numbers Vanilla Pool");
            root.transform.SetParent(transform, false);
            _vanillaRoot = root.transform;
        }

        private void ApplyRendererSelectionIfChanged()
        {
            RenderMode activeRenderer = ResolveActiveRenderMode();

            // Acts only when the effective renderer changes, including the automatic fallback from
            // Vanilla to ScreenSpace.
            if (_hasAppliedRenderMode && activeRenderer == _lastAppliedRenderMode)
                return;

            _lastAppliedRenderMode = activeRenderer;
            _hasAppliedRenderMode = true;

            bool screenVisible =
                activeRenderer == RenderMode.ScreenSpace ||
                activeRenderer == RenderMode.Both;

            bool worldVisible =
                activeRenderer == RenderMode.WorldTextMeshPro ||
                activeRenderer == RenderMode.Both;
            bool vanillaVisible = activeRenderer == RenderMode.Vanilla;

            // Numbers in renderers that are no longer used are stopped at once instead of being
            // left to expire.
            if (!screenVisible)
            {
                for (int i = 0; i < _screenPool.Count; i++)
                    _screenPool[i].Stop();
            }

            if (!worldVisible)
            {
                for (int i = 0; i < _worldPool.Count; i++)
                    _worldPool[i].Stop();
            }

            // Stopping native views can throw; a failure disables the vanilla renderer.
            if (!vanillaVisible && _vanillaPool.Count > 0)
            {
                try
                {
                    for (int i = 0; i < _vanillaPool.Count; i++)
                        _vanillaPool[i].Stop();
                }
                catch (Exception exception)
                {
                    BreakVanillaBoundary(exception);
                }
            }
        }

        /// <summary>
        /// Repeatedly stops the active view with the earliest StartTime until the active count is
        /// within maxActive. With 10 active and a cap of 6, the four oldest are stopped.
        /// </summary>
        private static void EnforcePoolLimit<T>(
            List<T> pool,
            int maxActive)
            where T : class, IDamageNumberView
        {
            int active = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                if (pool[i].IsActive)
                    active++;
            }

            while (active > maxActive)
            {
                T oldest = null;

                for (int i = 0; i < pool.Count; i++)
                {
                    T view = pool[i];
                    if (!view.IsActive)
                        continue;

                    if (oldest == null || view.StartTime < oldest.StartTime)
                        oldest = view;
                }

                // Guards the loop if no active view is found, although the count said there should
                // be one.
                if (oldest == null)
                    break;

                oldest.Stop();
                active--;
            }
        }

        /// <summary>
        /// Counters reset lazily on the first spawn of a new frame, so on frames with no spawn they
        /// still hold an older frame's values.
        /// </summary>
        private void EnsureFrameCounters()
        {
            int frame = Time.frameCount;
            if (_spawnBudgetFrame == frame)
            {
                return;
            }

            _spawnBudgetFrame = frame;
            _spawnedThisFrame = 0;
            _droppedThisFrame = 0;
            _crowdingSkippedThisFrame = 0;
        }

        /// <summary>
        /// Returns false and counts a drop whenever the current frame already reached
        /// the configured maximum of new numbers per frame.
        /// </summary>
        private bool TryConsumeSpawnBudget()
        {
            EnsureFrameCounters();

            // Reads the setting on every call, so a change applies from the next spawn on.
            int frameLimit = Mathf.Clamp(Plugin.MaxNumbersPerFrame.Value, 1, HardMaxNumbersPerFrame);

            if (_spawnedThisFrame >= frameLimit)
            {
                _droppedThisFrame++;
                return false;
            }

            _spawnedThisFrame++;
            return true;
        }

        private void MaybeLogDroppedBudget()
        {
            // Only report counters that belong to the current frame.
            if (_spawnBudgetFrame != Time.frameCount)
            {
                return;
            }

            if (!Plugin.DebugLog.Value ||
                (_droppedThisFrame <= 0 && _crowdingSkippedThisFrame <= 0))
            {
                return;
            }

            float now = Time.unscaledTime;
            // Unscaled time limits the warning to one per real second.
            if (now - _lastBudgetLogTime < 1f)
            {
                return;
            }

            _lastBudgetLogTime = now;
            Plugin.Log.LogWarning(
                "[DamageNumbers] frame " + _spawnBudgetFrame + ": droppedByFrameBudget=" +
                _droppedThisFrame + ", skippedByCrowding=" + _crowdingSkippedThisFrame + "."
            );
        }

        private void OnDestroy()
        {
            // Pool lists are only cleared here; the view objects are children of this GameObject
            // and are destroyed together with it.
            _aggregates.Clear();
            _flushEntries.Clear();
            _perHitQueue.Clear();
            _shownRowsPerTarget.Clear();
            _perHitSpreadCounters.Clear();
            _crowdingPositions.Clear();
            _screenPool.Clear();
            _worldPool.Clear();
            _vanillaPool.Clear();
            _screenRoot = null;
            _screenCanvas = null;
            _worldRoot = null;
            _vanillaRoot = null;
            _cachedCamera = null;
            _screenSharedMaterial = null;
            _worldSharedMaterial = null;

            // The static reference is cleared only if it still points here, so a replacement
            // manager created after Shutdown keeps its registration.
            if (_instance == this)
                _instance = null;
        }

        // ------------------------------------------------------------------
        // Formatting helpers
        // ------------------------------------------------------------------

        private static int GetMaxActiveNumbers()
        {
            // Clamps MaxActiveNumbers to 1..256 for the screen and world pools.
            return Mathf.Clamp(Plugin.MaxActiveNumbers.Value, 1, HardMaxActiveNumbers);
        }

        private static int GetMaxActiveVanillaNumbers()
        {
            // The same setting, clamped to 1..64 for vanilla: a setting of 100 gives 100 screen or
            // world numbers but only 64 vanilla ones.
            return Mathf.Clamp(
                Plugin.MaxActiveNumbers.Value,
                1,
                HardMaxActiveVanillaNumbers
            );
        }

        /// <summary>Enemy overhead for NPCs, fallback for any target.</summary>
        private static Vector3 GetDamagePosition(Unit target)
        {
            // An Npc with an overhead transform uses that point; any other unit uses a point 2
            // units above its transform position.
            var npc = target as Npc;
            if (npc != null && npc.overhead != null)
                return npc.overhead.position;

            return target.transform.position + Vector3.up * 2f;
        }

        /// <summary>
        /// Deterministic golden-angle spiral offset for repeated per-hit spawns with the same key.
        /// </summary>
        private PerHitSpreadOffset GetNextPerHitSpread(PerHitSpreadKey key)
        {
            int previousCount;
            if (!_perHitSpreadCounters.TryGetValue(key, out previousCount))
            {
                previousCount = 0;
            }
            // The count is incremented before the offset is computed, so each later hit with this
            // key gets the next spiral slot.
            _perHitSpreadCounters[key] = previousCount + 1;

            // The first hit of a key in a flush stays at its base point.
            if (previousCount <= 0)
            {
                return PerHitSpreadOffset.Zero;
            }

            const float GoldenAngle = 2.3999631f;
            // Each following hit turns by the golden angle, and its distance grows with the square
            // root of its index. With a screen spread of 12, hit index 2 sits at 12 × 1.414 ≈ 17
            // pixels, at about 4.8 radians.
            float angle = previousCount * GoldenAngle;
            float magnitude = Mathf.Sqrt(previousCount);
            Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            const float MaximumScreenOffset = 42f;
            const float MaximumWorldOffset = 0.36f;
            // Negative spread settings count as zero, and offsets are capped at 42 pixels on
            // screen and 0.36 world units.
            float screen = Mathf.Min(
                MaximumScreenOffset,
                Mathf.Max(0f, Plugin.PerHitStackScreenSpread.Value) * magnitude
            );
            float world = Mathf.Min(
                MaximumWorldOffset,
                Mathf.Max(0f, Plugin.PerHitStackWorldSpread.Value) * magnitude
            );

            return new PerHitSpreadOffset
            {
                ScreenOffset = direction * screen,
                WorldOffset = new Vector3(direction.x * world, 0f, direction.y * world),
            };
        }

        private static string FormatDamage(float amount)
        {
            if (Plugin.ShowDecimals.Value)
            {
                // Rounds to tenths. 12.34 gives "12.3", and 12.96 gives 13.0, which prints as
                // "13". Mathf.Round sends exact halves to the even number.
                float rounded = Mathf.Round(amount * 10f) / 10f;
                float whole = Mathf.Round(rounded);

                if (Mathf.Abs(rounded - whole) <= 0.0001f)
                {
                    int value = Mathf.RoundToInt(whole);
                    // A positive amount that rounds down to 0, such as 0.03, still shows as "1";
                    // zero and negative amounts show as "0" or a negative value.
                    if (value <= 0 && amount > 0f)
                        value = 1;

                    return value.ToString(CultureInfo.InvariantCulture);
                }

                return rounded.ToString("0.0", CultureInfo.InvariantCulture);
            }

            // In whole-number mode, any amount that rounds to 0 or below, including negative ones,
            // shows as "1".
            int integerValue = Mathf.RoundToInt(amount);
            if (integerValue <= 0)
                integerValue = 1;

            return integerValue.ToString(CultureInfo.InvariantCulture);
        }

        private static float ResolveAggregateMultiplier(AggregateEntry entry)
        {
            switch (Plugin.AggregateColorMode.Value)
            {
                case MergedColorMode.LastHit:
                    return entry.LastMultiplier;

                case MergedColorMode.DamageWeightedAverage:
                    // Near-zero totals fall back to the highest multiplier, which avoids dividing
                    // by about zero.
                    return entry.Amount > 0.0001f
                        ? entry.WeightedMultiplierSum / entry.Amount
                        : entry.HighestMultiplier;

                case MergedColorMode.HighestMultiplier:
                // Any unrecognised setting value uses the highest multiplier.
                default:
                    return entry.HighestMultiplier;
            }
        }

        private struct PerHitSpreadOffset
        {
            public Vector3 WorldOffset;
            public Vector2 ScreenOffset;

            /// <summary>
            /// Offset returned for the first hit of each spread key.
            /// </summary>
            public static readonly PerHitSpreadOffset Zero = new PerHitSpreadOffset
            {
                WorldOffset = Vector3.zero,
                ScreenOffset = Vector2.zero,
            };
        }

        /// <summary>
        /// Running totals for one merge key; kept as a struct in the dictionary, so each change
        /// must be stored back.
        /// </summary>
        private struct AggregateEntry
        {
            public float Amount;
            public Vector3 Position;

            /// <summary>
            /// The maximum starts at 0, so it is never below 0.
            /// </summary>
            public float HighestMultiplier;
            public float LastMultiplier;
            /// <summary>
            /// Sum of amount × multiplier, both floored at zero, used for the damage-weighted
            /// average colour.
            /// </summary>
            public float WeightedMultiplierSum;
            public float HighestBonus;
            public DamageTypes DamageType;
            public bool AnyCritical;

            /// <summary>
            /// TargetId chooses the stacking-row counter in the flush, and FirstSequence the order
            /// in which merged entries are flushed.
            /// </summary>
            public int TargetId;
            public int FirstSequence;
        }

        /// <summary>One per-hit record. It owns only already numeric display data.</summary>
        private struct PerHitEntry
        {
            public Vector3 Position;
            public float Amount;
            public float Multiplier;
            public float Bonus;
            public DamageTypes DamageType;
            public bool Critical;
            /// <summary>
            /// Groups repeated hits for the spiral offset in the per-hit flush.
            /// </summary>
            public PerHitSpreadKey SpreadKey;
            public int Sequence;
        }
    }
}

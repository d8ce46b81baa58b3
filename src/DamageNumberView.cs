/*
 * Shows one floating damage number in world space, made of a TextMeshPro face layer over four
 * black copies shifted diagonally to draw an outline. The constructor builds this hierarchy and
 * leaves it stopped. Play fills every layer and shows it. Each Tick, given the current time, lifts
 * the number, turns it toward the camera, fades it in ten alpha steps, and stops it once its
 * lifetime is over. Stop hides the layers and the object, so the same instance can be played
 * again.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SulfurDamageNumbersMod
{
    internal sealed class DamageNumberView : IDamageNumberView
    {
        /// <summary>
        /// Alpha is rounded to ten levels, so layer colors are only rewritten when the level
        /// changes, not on every frame.
        /// </summary>
        private const int WorldFadeSteps = 10;
        /// <summary>
        /// The outline shift is 2% of the font size, with a floor of 0.05 applied in Play.
        /// </summary>
        private const float WorldOutlineOffsetFactor = 0.02f;
        private static readonly Vector2[] OutlineDirections = new Vector2[]
        {
            new Vector2(-1f, -1f),
            new Vector2(-1f, 1f),
            new Vector2(1f, -1f),
            new Vector2(1f, 1f)
        };

        private readonly GameObject _gameObject;
        private readonly Transform _transform;
        private readonly TextMeshPro[] _outlineTexts;
        private readonly TextMeshPro _text;
        private Vector3 _basePosition;
        private Vector3 _jitter;
        private float _lifetime;
        private float _floatSpeed;
        private Color _baseColor;

        public bool IsActive { get; private set; }
        public float StartTime { get; private set; }
        public Vector3 CurrentWorldPosition { get { return _transform.position; } }
        public Material FontSharedMaterial { get { return _text.fontSharedMaterial; } }
        public float LineHeightPerPoint { get; private set; }
        /// <summary>
        /// The last fade level written to the layers; Tick compares against it to skip writes that
        /// would change nothing.
        /// </summary>
        private int _lastFadeStep = -1;

        public DamageNumberView(Transform parent, Material sharedMaterial)
        {
            _gameObject = new GameObject("SULFUR Damage Number World");
            _gameObject.transform.SetParent(parent, false);
            _transform = _gameObject.transform;

            _outlineTexts = new TextMeshPro[OutlineDirections.Length];
            for (int i = 0; i < _outlineTexts.Length; i++)
            {
                // Outline layers use sorting order 0 and the face uses 1, so the face always draws
                // over its outline.
                _outlineTexts[i] = CreateTextLayer("Outline" + i, 0);
            }
            _text = CreateTextLayer("Face", 1);

            // A given material goes on every layer; without one, the outlines copy the face's
            // default material so all five layers match.
            if (sharedMaterial != null)
            {
                SetSharedMaterial(sharedMaterial);
            }
            else if (_text.fontSharedMaterial != null)
            {
                SetOutlineSharedMaterial(_text.fontSharedMaterial);
            }

            LineHeightPerPoint = DamageNumberViews.MeasureLineHeightPerPoint(_text);
            // Starts hidden and inactive until Play is called.
            Stop();
        }

        private TextMeshPro CreateTextLayer(string name, int sortingOrder)
        {
            GameObject go = new GameObject(name, typeof(TextMeshPro));
            go.transform.SetParent(_transform, false);
            TextMeshPro text = go.GetComponent<TextMeshPro>();
            text.alignment = TextAlignmentOptions.Center;
            text.fontStyle = FontStyles.Bold;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.sortingOrder = sortingOrder;
            return text;
        }

        public void SetSharedMaterial(Material sharedMaterial)
        {
            if (sharedMaterial == null)
            {
                return;
            }
            _text.fontSharedMaterial = sharedMaterial;
            SetOutlineSharedMaterial(sharedMaterial);
        }

        private void SetOutlineSharedMaterial(Material sharedMaterial)
        {
            for (int i = 0; i < _outlineTexts.Length; i++)
            {
                _outlineTexts[i].fontSharedMaterial = sharedMaterial;
            }
        }

        public void Play(string value, Vector3 position, Vector3 jitter, float lifetime, float floatSpeed, float worldScale, float fontSize, Color color)
        {
            _basePosition = position;
            _jitter = jitter;
            StartTime = Time.time;
            // The 0.05 floor keeps Tick's age/_lifetime division away from zero.
            _lifetime = Mathf.Max(0.05f, lifetime);
            _floatSpeed = floatSpeed;
            _baseColor = color;
            // Matches the full alpha set below, so Tick rewrites nothing until the level drops. At
            // age 0 the level is ceil(1 * 10) = 10.
            _lastFadeStep = WorldFadeSteps;

            _transform.position = position + jitter;
            _transform.localScale = Vector3.one * worldScale;
            // Only the face color's starting alpha is forced to 1; _baseColor keeps the caller's
            // color, and Tick sets its own alpha during the fade.
            color.a = 1f;
            _text.text = value;
            _text.fontSize = fontSize;
            _text.color = color;

            // A font size of 5 gives an offset of 0.1; size 2 would give 0.04 and is raised to
            // 0.05. The offset is in local units, so worldScale scales it too.
            float offset = Mathf.Max(0.05f, fontSize * WorldOutlineOffsetFactor);
            for (int i = 0; i < _outlineTexts.Length; i++)
            {
                TextMeshPro outline = _outlineTexts[i];
                Vector2 direction = OutlineDirections[i];
                outline.transform.localPosition = new Vector3(direction.x * offset, direction.y * offset, 0f);
                outline.text = value;
                outline.fontSize = fontSize;
                outline.color = Color.black;
                outline.enabled = true;
            }
            _text.enabled = true;
            _gameObject.SetActive(true);
            IsActive = true;
        }

        public void Tick(Camera camera, float now)
        {
            if (!IsActive)
            {
                return;
            }

            float age = now - StartTime;
            if (age >= _lifetime)
            {
                Stop();
                return;
            }

            // Position is worked out from the base each tick rather than added up, so irregular
            // frame times don't build up drift.
            _transform.position = _basePosition + _jitter + Vector3.up * (age * _floatSpeed);
            if (camera != null)
            {
                Vector3 toCamera = _transform.position - camera.transform.position;
                // Skips the rotation when the camera sits on the number, since LookRotation needs
                // a direction that isn't zero.
                if (toCamera.sqrMagnitude > 0.0001f)
                {
                    // Points the forward axis from the camera toward the number, the direction
                    // from which TextMeshPro text reads correctly.
                    _transform.rotation = Quaternion.LookRotation(toCamera, camera.transform.up);
                }
            }

            // With a lifetime of 1, age 0.25 gives ceil(0.75 * 10) = 8, which is alpha 0.8, and
            // age 0.95 gives ceil(0.5) = 1, which is alpha 0.1.
            int step = Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(1f - age / _lifetime) * WorldFadeSteps), 0, WorldFadeSteps);
            if (step != _lastFadeStep)
            {
                _lastFadeStep = step;
                float alpha = step / (float)WorldFadeSteps;
                Color color = _baseColor;
                color.a = alpha;
                _text.color = color;
                Color outlineColor = Color.black;
                outlineColor.a = alpha;
                for (int i = 0; i < _outlineTexts.Length; i++)
                {
                    _outlineTexts[i].color = outlineColor;
                }
            }
        }

        /// <summary>
        /// Each check uses Unity's null test, so layers that were already destroyed are skipped.
        /// </summary>
        public void Stop()
        {
            IsActive = false;
            if (_text != null)
            {
                _text.enabled = false;
            }
            if (_outlineTexts != null)
            {
                for (int i = 0; i < _outlineTexts.Length; i++)
                {
                    if (_outlineTexts[i] != null)
                    {
                        _outlineTexts[i].enabled = false;
                    }
                }
            }
            if (_gameObject != null)
            {
                _gameObject.SetActive(false);
            }
        }
    }
}

/*
 * Shows a damage number on a UI canvas with TextMeshProUGUI: a face layer over four black layers
 * shifted diagonally to form an outline. PlayWorld ties the number to a world position that Tick
 * projects through the camera each frame; PlayFixed pins it at a screen position. Tick moves the
 * number, fades it smoothly through each layer's CanvasRenderer alpha, hides it while there is no
 * camera or the point is behind the camera, and stops it at the end of its lifetime.
 * DamageNumberViews holds a line-height measurement shared with the world-space view.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace SulfurDamageNumbersMod
{
    internal sealed class ScreenDamageNumberView : IDamageNumberView
    {
        /// <summary>
        /// Offsets of 1.15 canvas units on each diagonal give a thin outline of even width.
        /// </summary>
        private static readonly Vector2[] OutlineOffsets = new Vector2[]
        {
            new Vector2(-1.15f, -1.15f),
            new Vector2(-1.15f, 1.15f),
            new Vector2(1.15f, -1.15f),
            new Vector2(1.15f, 1.15f)
        };

        private readonly GameObject _gameObject;
        private readonly RectTransform _rectTransform;
        private readonly TextMeshProUGUI[] _outlineTexts;
        private readonly TextMeshProUGUI _text;
        private Vector3 _worldPosition;
        private Vector2 _screenPosition;
        private Vector2 _screenJitter;
        private float _lifetime;
        private bool _fixedScreen;

        public bool IsActive { get; private set; }
        public float StartTime { get; private set; }
        public bool IsVisible { get; private set; }
        public Vector2 CurrentScreenPosition { get; private set; }
        public Material FontSharedMaterial { get { return _text.fontSharedMaterial; } }
        public float LineHeightPerPoint { get; private set; }

        public ScreenDamageNumberView(RectTransform parent, Material sharedMaterial)
        {
            _gameObject = new GameObject("SULFUR Damage Number Screen", typeof(RectTransform));
            _gameObject.transform.SetParent(parent, false);
            _rectTransform = _gameObject.GetComponent<RectTransform>();
            // With both anchors at the lower-left corner, anchoredPosition is an offset from that
            // corner, the same origin Unity uses for screen points.
            _rectTransform.anchorMin = Vector2.zero;
            _rectTransform.anchorMax = Vector2.zero;
            _rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // A 240 by 80 box; no wrapping and overflow mode let longer text spill past it.
            _rectTransform.sizeDelta = new Vector2(240f, 80f);

            _outlineTexts = new TextMeshProUGUI[OutlineOffsets.Length];
            for (int i = 0; i < _outlineTexts.Length; i++)
            {
                // Outline layers are created before the face and become earlier siblings, so UI
                // draw order puts the face on top.
                _outlineTexts[i] = CreateTextLayer("Outline" + i, OutlineOffsets[i]);
            }
            _text = CreateTextLayer("Face", Vector2.zero);

            if (sharedMaterial != null)
            {
                SetSharedMaterial(sharedMaterial);
            }
            else if (_text.fontSharedMaterial != null)
            {
                SetOutlineSharedMaterial(_text.fontSharedMaterial);
            }

            LineHeightPerPoint = DamageNumberViews.MeasureLineHeightPerPoint(_text);
            Stop();
        }

        private TextMeshProUGUI CreateTextLayer(string name, Vector2 offset)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(_rectTransform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Each layer stretches to fill the parent box and is then shifted by its offset, so
            // the face stays centered at zero.
            rt.anchoredPosition = offset;

            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.Center;
            text.fontStyle = FontStyles.Bold;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            // Keeps the numbers from catching pointer raycasts meant for other UI.
            text.raycastTarget = false;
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

        /// <summary>
        /// Jitter here is in screen units and is added after the world point is projected.
        /// </summary>
        public void PlayWorld(string value, Vector3 worldPosition, Vector2 jitter, float lifetime, int fontSize, Color color)
        {
            _worldPosition = worldPosition;
            _screenJitter = jitter;
            _fixedScreen = false;
            PlayCommon(value, lifetime, fontSize, color);
        }

        /// <summary>
        /// Fixed numbers get no jitter and are never projected, so they show even with no camera.
        /// </summary>
        public void PlayFixed(string value, Vector2 screenPosition, float lifetime, int fontSize, Color color)
        {
            _screenPosition = screenPosition;
            _screenJitter = Vector2.zero;
            _fixedScreen = true;
            PlayCommon(value, lifetime, fontSize, color);
        }

        private void PlayCommon(string value, float lifetime, int fontSize, Color color)
        {
            StartTime = Time.time;
            // The 0.05 floor keeps the alpha division in Tick away from zero.
            _lifetime = Mathf.Max(0.05f, lifetime);

            color.a = 1f;
            _text.text = value;
            _text.fontSize = fontSize;
            _text.color = color;
            // Puts back full alpha, because Stop left every CanvasRenderer at 0.
            _text.canvasRenderer.SetAlpha(1f);
            for (int i = 0; i < _outlineTexts.Length; i++)
            {
                TextMeshProUGUI outline = _outlineTexts[i];
                outline.text = value;
                outline.fontSize = fontSize;
                outline.color = Color.black;
                outline.canvasRenderer.SetAlpha(1f);
                outline.enabled = true;
            }
            _text.enabled = true;
            _gameObject.SetActive(true);
            IsVisible = true;
            IsActive = true;
        }

        /// <summary>
        /// The float speed comes with each call rather than being stored, so a change in it also
        /// affects numbers already showing.
        /// </summary>
        public void Tick(Camera camera, float now, float floatSpeed)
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

            Vector2 position;
            if (_fixedScreen)
            {
                position = _screenPosition;
            }
            else
            {
                // With no camera a world-tied number is hidden but stays active. It keeps aging
                // and can reappear on a later tick if a camera is given.
                if (camera == null)
                {
                    SetLayersEnabled(false);
                    IsVisible = false;
                    return;
                }

                // Rises 0.25 world units per second before projection, on top of the screen-space
                // float added below.
                Vector3 worldPosition = _worldPosition + Vector3.up * (age * 0.25f);
                Vector3 screenPoint = camera.WorldToScreenPoint(worldPosition);
                // A depth of zero or less means the point is at or behind the camera, where the
                // projected x and y are not a usable position.
                if (screenPoint.z <= 0f)
                {
                    SetLayersEnabled(false);
                    IsVisible = false;
                    return;
                }
                position = new Vector2(screenPoint.x, screenPoint.y);
            }

            SetLayersEnabled(true);
            IsVisible = true;
            position += _screenJitter;
            // With a floatSpeed of 60 at age 0.5, the number sits 30 units above its projected
            // point.
            position += new Vector2(0f, age * floatSpeed);
            CurrentScreenPosition = position;
            _rectTransform.anchoredPosition = position;

            // A linear fade set on every tick, unlike the stepped fade of the world view: with a
            // lifetime of 1, age 0.25 gives alpha 0.75.
            float alpha = Mathf.Clamp01(1f - age / _lifetime);
            _text.canvasRenderer.SetAlpha(alpha);
            for (int i = 0; i < _outlineTexts.Length; i++)
            {
                _outlineTexts[i].canvasRenderer.SetAlpha(alpha);
            }
        }

        private void SetLayersEnabled(bool enabled)
        {
            _text.enabled = enabled;
            for (int i = 0; i < _outlineTexts.Length; i++)
            {
                _outlineTexts[i].enabled = enabled;
            }
        }

        /// <summary>
        /// Zeroes the alpha and disables each layer that still exists, using Unity's null test,
        /// then hides the object so it can be played again.
        /// </summary>
        public void Stop()
        {
            IsActive = false;
            IsVisible = false;
            if (_text != null)
            {
                _text.canvasRenderer.SetAlpha(0f);
                _text.enabled = false;
            }
            if (_outlineTexts != null)
            {
                for (int i = 0; i < _outlineTexts.Length; i++)
                {
                    TextMeshProUGUI outline = _outlineTexts[i];
                    if (outline == null)
                    {
                        continue;
                    }
                    outline.canvasRenderer.SetAlpha(0f);
                    outline.enabled = false;
                }
            }
            if (_gameObject != null)
            {
                _gameObject.SetActive(false);
            }
        }
    }

    internal static class DamageNumberViews
    {
        /// <summary>
        /// Returns the preferred height of one "0" divided by the font size, so a caller can
        /// convert a font size into a line height. For example, a height of 36 at size 30 gives
        /// 1.2. It returns 0 for a missing text, a size of zero or less, or a result that is not
        /// finite or is negative. The view constructors call it at each layer's starting font size.
        /// </summary>
        public static float MeasureLineHeightPerPoint(TMP_Text text)
        {
            if (text == null || text.fontSize <= 0f)
            {
                return 0f;
            }

            float perPoint = text.GetPreferredValues("0").y / text.fontSize;
            if (float.IsNaN(perPoint) || float.IsInfinity(perPoint) || perPoint < 0f)
            {
                return 0f;
            }
            return perPoint;
        }
    }
}

using System.Globalization;
using PerfectRandom.Sulfur.Core;
using TMPro;
using UnityEngine;

namespace SulfurDamageNumbersMod
{
    /// <summary>
    /// One instance of the game's own damage number prefab. It rises, drifts to its side, faces the
    /// camera and fades out over Plugin.Lifetime.
    /// </summary>
    internal sealed class VanillaDamageNumberView : IDamageNumberView
    {
        /// <summary>
        /// World units per second that a number drifts sideways.
        /// </summary>
        private const float SideDriftSpeed = 0.5f;

        private readonly GameObject _gameObject;
        private readonly Transform _transform;
        private readonly TMP_Text _text;
        private readonly float _criticalScale;
        private Vector3 _basePosition;
        private float _side;
        private float _lifetime;
        private Color _baseColor;

        public bool IsActive { get; private set; }
        public float StartTime { get; private set; }
        public Vector3 CurrentWorldPosition { get { return _transform.position; } }
        public float LineHeightAtUnitScale { get; private set; }

        private VanillaDamageNumberView(GameObject gameObject, TMP_Text text, float criticalScale)
        {
            _gameObject = gameObject;
            _transform = gameObject.transform;
            _text = text;
            _criticalScale = criticalScale;
            LineHeightAtUnitScale = DamageNumberViews.MeasureLineHeightPerPoint(text) * text.fontSize;
            Stop();
        }

        /// <summary>
        /// Makes one instance of the prefab under the parent. Returns null when the prefab has no
        /// text to draw with.
        /// </summary>
        public static VanillaDamageNumberView TryCreate(Transform parent, GameObject prefab)
        {
            GameObject instance = Object.Instantiate(prefab, parent);
            TMP_Text text = instance.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                Object.Destroy(instance);
                return null;
            }
            DamageNumber number = instance.GetComponent<DamageNumber>();
            return new VanillaDamageNumberView(instance, text, number != null ? number.criticalScale : 1f);
        }

        /// <summary>
        /// A critical hit is drawn larger, by the game's own critical scale.
        /// </summary>
        public void Play(int amount, Color color, Vector3 worldPosition, float scale, bool rightSigned, bool critical)
        {
            _basePosition = worldPosition;
            _side = rightSigned ? 1f : -1f;
            StartTime = Time.time;
            _lifetime = Mathf.Max(0.05f, Plugin.Lifetime.Value);
            color.a = 1f;
            _baseColor = color;
            _text.text = amount.ToString(CultureInfo.InvariantCulture);
            _text.color = color;
            _transform.position = worldPosition;
            _transform.localScale = Vector3.one * (critical ? scale * _criticalScale : scale);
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

            // Sideways is the camera's right, so the two sides read as left and right on screen.
            Vector3 right = camera != null ? camera.transform.rotation * Vector3.right : Vector3.right;
            _transform.position = _basePosition + Vector3.up * (age * Plugin.FloatSpeed.Value) + right * (_side * age * SideDriftSpeed);
            if (camera != null)
            {
                Vector3 toCamera = _transform.position - camera.transform.position;
                if (toCamera.sqrMagnitude > 0.0001f)
                {
                    _transform.rotation = Quaternion.LookRotation(toCamera, camera.transform.up);
                }
            }

            Color color = _baseColor;
            color.a = Mathf.Clamp01(1f - age / _lifetime);
            _text.color = color;
        }

        public void Stop()
        {
            IsActive = false;
            if (_gameObject != null)
            {
                _gameObject.SetActive(false);
            }
        }
    }
}

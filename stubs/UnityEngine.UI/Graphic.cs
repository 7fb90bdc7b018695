/*
 * Stand-in for Unity UI's Graphic base classes: colour, and CrossFadeAlpha as a fade of the canvas
 * renderer's alpha over scaled or unscaled time, read back from the clock.
 */
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnRectTransformDimensionsChange() { }
    }
}

namespace UnityEngine
{
    public sealed partial class CanvasRenderer : Component
    {
        float _from = 1f, _to = 1f, _start, _duration;
        bool _unscaled;

        public float GetAlpha()
        {
            if (_duration <= 0f) return _to;
            float t = ((_unscaled ? Time.unscaledTime : Time.time) - _start) / _duration;
            return Mathf.Lerp(_from, _to, Mathf.Clamp01(t));
        }

        internal void FadeAlpha(float alpha, float duration, bool unscaled)
        {
            _from = GetAlpha(); _to = alpha; _duration = duration; _unscaled = unscaled;
            _start = unscaled ? Time.unscaledTime : Time.time;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Fades by the clock even on an inactive object, whereas Unity runs the fade as a
        /// coroutine and jumps straight to the target alpha when the object is inactive.
        /// </summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
            => canvasRenderer.FadeAlpha(alpha, duration, ignoreTimeScale);
    }

    public abstract partial class MaskableGraphic : Graphic { }
}

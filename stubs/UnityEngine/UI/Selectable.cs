// Stand-in for Unity UI's (com.unity.ugui) controls: Selectable, and Slider (limits, whole numbers, a clamped value
// and onValueChanged).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Empty in this stub. Unity's Selectable also carries interactability, navigation and colour
    /// or sprite transitions, and none of these exist here.
    /// </summary>
    public class Selectable : UIBehaviour { }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        /// <summary>Changing a limit re-clamps the value, which notifies if the value moves.</summary>
        public float minValue
        {
            get => m_MinValue;
            set
            {
                if (m_MinValue == value) return;
                m_MinValue = value;
                Set(m_Value);
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                if (m_MaxValue == value) return;
                m_MaxValue = value;
                Set(m_Value);
            }
        }

        public bool wholeNumbers
        {
            get => m_WholeNumbers;
            set
            {
                if (m_WholeNumbers == value) return;
                m_WholeNumbers = value;
                Set(m_Value);
            }
        }

        public virtual float value { get => ClampValue(m_Value); set => Set(value); }

        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>Sets the value (clamped and rounded as the slider says) without invoking onValueChanged.</summary>
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>
        /// Unlike Unity's Slider, this stub updates no fill or handle visuals. Setting the value
        /// changes only m_Value and raises onValueChanged.
        /// </summary>
        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            if (sendCallback) m_OnValueChanged.Invoke(newValue);
        }

        private float ClampValue(float input)
        {
            float clamped = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            return m_WholeNumbers ? Mathf.Round(clamped) : clamped;
        }
    }
}

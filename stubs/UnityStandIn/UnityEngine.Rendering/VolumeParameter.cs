// Stand-in for UnityEngine.Rendering.VolumeParameter and its common kinds: a post-processing value with its override switch.
using System;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }

        /// <summary>Copies the other parameter's value (not its override switch).</summary>
        public abstract void SetValue(VolumeParameter parameter);

        /// <summary>Blends this value toward the other's by t (0..1), as the volume blending does.</summary>
        internal abstract void BlendToward(VolumeParameter to, float t);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }

        protected VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get { return m_Value; } set { m_Value = value; } }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        /// <summary>Sets value between from and to; by default it switches to to as soon as t is above 0.</summary>
        public virtual void Interp(T from, T to, float t) { m_Value = t > 0f ? to : from; }

        public override void SetValue(VolumeParameter parameter) { m_Value = ((VolumeParameter<T>)parameter).m_Value; }

        internal override void BlendToward(VolumeParameter to, float t) { Interp(m_Value, ((VolumeParameter<T>)to).m_Value, t); }

        public override string ToString() { return $"{value} ({overrideState})"; }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }

        public override void Interp(float from, float to, float t) { m_Value = from + (to - from) * t; }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;

        /// <summary>
        /// The starting value is raised to min here; Unity's constructor stores it as given and
        /// applies min only through the value setter.
        /// </summary>
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(Math.Max(value, min), overrideState)
        {
            this.min = min;
        }

        public override float value { get { return m_Value; } set { m_Value = Math.Max(value, min); } }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        /// <summary>
        /// The starting value is clamped into min..max here; Unity's constructor stores it as given
        /// and clamps only through the value setter.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false)
            : base(Math.Clamp(value, min, max), overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get { return m_Value; } set { m_Value = Math.Clamp(value, min, max); } }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }

        public override void Interp(Color from, Color to, float t)
        {
            m_Value = new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }
}

// Stand-in for the engine's post-processing volumes: profiles and overridden parameter values are kept; nothing is applied.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
	public class Volume : Behaviour
	{
		public bool isGlobal { get; set; } = true;
		public float priority { get; set; }
		public float weight { get; set; } = 1f;
		public float blendDistance { get; set; }
		public VolumeProfile sharedProfile { get; set; }
		/// <summary>
		/// Returns the shared profile itself; the engine's getter first gives this volume its own
		/// copy of it.
		/// </summary>
		public VolumeProfile profile { get => sharedProfile ??= ScriptableObject.CreateInstance<VolumeProfile>(); set => sharedProfile = value; }
	}

	public class VolumeProfile : ScriptableObject
	{
		public List<VolumeComponent> components = new List<VolumeComponent>();

		public T Add<T>(bool overrides = false) where T : VolumeComponent
		{
			if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
			var c = CreateInstance<T>();
			if (overrides) c.SetAllOverridesTo(true);
			components.Add(c);
			return c;
		}

		public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);
		public bool TryGet<T>(out T component) where T : VolumeComponent { component = components.Find(c => c is T) as T; return component != null; }
		public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
	}

	public class VolumeComponent : ScriptableObject
	{
		public bool active = true;
		internal readonly List<VolumeParameter> parameters = new List<VolumeParameter>();

		public virtual void SetAllOverridesTo(bool state) { foreach (VolumeParameter p in Parameters()) p.overrideState = state; }

		IEnumerable<VolumeParameter> Parameters()
		{
			foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
				if (f.GetValue(this) is VolumeParameter p) yield return p;
		}
	}

	public abstract class VolumeParameter
	{
		public bool overrideState { get; set; }
	}

	public class VolumeParameter<T> : VolumeParameter
	{
		public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
		public T value { get; set; }
		public void Override(T x) { overrideState = true; value = x; }
	}

	public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
	/// <summary>
	/// min and max are dropped, so nothing is clamped, unlike the engine, which clamps the value
	/// into that range.
	/// </summary>
	public class ClampedFloatParameter : FloatParameter { public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { } }
	public class TextureParameter : VolumeParameter<Texture> { public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }
}

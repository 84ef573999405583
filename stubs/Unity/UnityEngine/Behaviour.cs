// Stand-in for the engine's Behaviour: a component that can be enabled and disabled.
namespace UnityEngine
{
	public class Behaviour : Component
	{
		bool _enabled = true;

		public bool enabled
		{
			get => _enabled;
			set
			{
				if (_enabled == value) return;
				_enabled = value;
				if (gameObject == null || !gameObject.activeInHierarchy) return;
				if (value) CallEnable(); else CallDisable();
			}
		}

		public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;

		internal virtual void CallEnable() { }
		internal virtual void CallDisable() { }
	}
}

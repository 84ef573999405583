// Stand-in for the engine's UIDocument component: while enabled, its root element sits in the panel of its PanelSettings, ordered by sortingOrder.

namespace UnityEngine.UIElements
{
	public sealed class UIDocument : MonoBehaviour
	{
		static PanelSettings s_Default;
		PanelSettings _settings;
		VisualTreeAsset _asset;
		TemplateContainer _root;
		float _sortingOrder;

		public PanelSettings panelSettings
		{
			get => _settings;
			set
			{
				if (_settings == value) return;
				_settings = value;
				if (_root != null && isActiveAndEnabled) Place();
			}
		}

		public VisualTreeAsset visualTreeAsset
		{
			get => _asset;
			set
			{
				_asset = value;
				if (_root != null) Fill();
			}
		}

		public float sortingOrder
		{
			get => _sortingOrder;
			set { _sortingOrder = value; if (_root != null && isActiveAndEnabled) Place(); }
		}

		/// <summary>The document's root: made when the document is enabled, and removed from its panel while it is disabled.</summary>
		public VisualElement rootVisualElement
		{
			get
			{
				if (_root == null && isActiveAndEnabled) OnEnable();
				return _root;
			}
		}

		void OnEnable()
		{
			if (_root == null)
			{
				_root = new TemplateContainer(gameObject.name + "-container") { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
				_root.StretchToParentSize();
				Fill();
			}
			Place();
		}

		void OnDisable()
		{
			_root?.RemoveFromHierarchy();
			_root = null;
		}

		void Fill()
		{
			_root.Clear();
			_asset?.CloneTree(_root);
		}

		/// <summary>Into the panel of the settings (a shared default when none is set), after the documents of a lower or equal sorting order.</summary>
		void Place()
		{
			PanelSettings settings = _settings;
			if (settings == null) settings = s_Default ??= ScriptableObject.CreateInstance<PanelSettings>();
			VisualElement tree = settings.panel.visualTree;
			int at = 0;
			while (at < tree.hierarchy.childCount && !(tree.hierarchy[at] is TemplateContainer { document: UIDocument d } && d._sortingOrder > _sortingOrder)) at++;
			_root.document = this;
			tree.hierarchy.Insert(at, _root);
		}
	}
}

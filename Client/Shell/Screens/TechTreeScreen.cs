using Perimeter.Client.Game;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// The tech tree over the game: the HUD's full-screen view in the TechTree slot. Back or Escape
    /// returns to the game, and the game's hotkeys rest while it is up.
    /// </summary>
    public sealed class TechTreeScreen : ShellScreen
    {
        /// <summary>The one built screen, for the Escape key.</summary>
        public static TechTreeScreen Current { get; private set; }

        private TechTreeView view;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() =>
            ShellScreens.Register(ShellSlot.TechTree, () => new TechTreeScreen(), priority: 10);

        protected override VisualElement Create()
        {
            view = new TechTreeView();
            view.Close = () => Flow?.CloseTechTree();
            Current = this;
            return view.Root;
        }

        public override void Bind(AppState state, ShellData data)
        {
        }

        /// <summary>Clears a focused search, otherwise closes.</summary>
        public void Escape() => view.Escape();

        protected override void Shown(bool appeared, double nowMs)
        {
            if (appeared) GameCore.Controller?.SetTechTreeOpen(true);
        }

        protected override void Hidden() => GameCore.Controller?.SetTechTreeOpen(false);
    }
}

/*
 * Registers ten inspector bodies with InspectorBodies when the runtime loads, and lazily loads the
 * style sheet they share. Five registrations pass a priority and a predicate over the
 * InspectorView. The other five pass a selection kind plus a type id, with -1 as the type for
 * node, field and coal. Each factory lambda builds a new body instance per call, and every body's
 * Mount calls AttachStyle to put the sheet on its frame's dock.
 */
using System;
using Perimeter.Client.Hud;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using C = Perimeter.Client.Hud.Copy;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// Registers the device and field bodies - ACU fitting, tower, launcher, shield,
    /// wreck, anti-missile, underground mouth, resource node, isotope pool, coal spot -
    /// and attaches their shared style sheet.
    /// </summary>
    public static class InspectorBodiesB
    {
        /// <summary>
        /// Keys that the registrations below use as body ids.
        /// </summary>
        public const string AcuFitting = "acu-fitting";
        public const string Tower = "tower";
        public const string Launcher = "launcher";
        public const string AntiMissile = "anti-missile";
        public const string Shield = "shield";
        public const string UndergroundMouth = "underground-mouth";
        public const string Wreck = "wreck";
        public const string ResourceNode = "resource-node";
        public const string IsotopePool = "isotope-pool";
        public const string CoalSpot = "coal-spot";

        public const string StylePath = "PerimeterHud/InspectorBodiesB";

        /// <summary>
        /// Null until the first AttachStyle. It stays null if the load fails, so every later call
        /// retries the load.
        /// </summary>
        static StyleSheet sheet; // the built Resources/PerimeterHud/InspectorBodiesB.uss

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, even with domain reload
        /// disabled, so the bodies are registered before any inspector resolves them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void OnLoad() => Register();

        public static void Register()
        {
            // The only registration with priority 0. Its predicate compares a unit's int state
            // against StructureState.Refit.
            InspectorBodies.Register(AcuFitting, 0, view => view.Kind == SelectionKind.Entity && view.IsUnit && view.State == (int)StructureState.Refit,
                () => new AcuFittingBody());
            InspectorBodies.Register(Tower, 200, view => view.Kind == SelectionKind.Entity && view.Shape == InspectorShape.Tower,
                () => new TowerBody());
            // Launcher and Shield skip unbuilt entities and reuse the same rule checks that the
            // bodies apply in their own Bind and CollectFacts.
            InspectorBodies.Register(Launcher, 200,
                view => view.Kind == SelectionKind.Entity && !view.Unbuilt && BodiesBRules.TryLauncher(view.Type, out _),
                () => new LauncherBody());
            InspectorBodies.Register(Shield, 200,
                view => view.Kind == SelectionKind.Entity && !view.Unbuilt && BodiesBRules.IsShieldType(view.Type),
                () => new ShieldBody());
            InspectorBodies.Register(Wreck, 200, view => view.Kind == SelectionKind.Entity && view.IsCorpse,
                () => new WreckBody());
            // From here on, bodies register by exact selection kind and type id instead of by
            // predicate.
            InspectorBodies.Register(AntiMissile, SelectionKind.Entity, (int)StructureType.AntiMissileBattery,
                () => new AntiMissileBody());
            InspectorBodies.Register(UndergroundMouth, SelectionKind.Entity, (int)StructureType.BeltDive,
                () => new UndergroundMouthBody());
            InspectorBodies.Register(ResourceNode, SelectionKind.Node, -1, () => new ResourceNodeBody());
            InspectorBodies.Register(IsotopePool, SelectionKind.Field, -1, () => new IsotopePoolBody());
            InspectorBodies.Register(CoalSpot, SelectionKind.Coal, -1, () => new CoalSpotBody());
        }

        public static void AttachStyle(InspectorFrame frame)
        {
            if (sheet == null) sheet = Resources.Load<StyleSheet>(StylePath);
            // The Contains check adds the sheet to a dock once, however many bodies mount there. A
            // missing resource leaves the frame unstyled instead of throwing.
            if (sheet != null && !frame.Dock.styleSheets.Contains(sheet))
                frame.Dock.styleSheets.Add(sheet);
        }
    }
}

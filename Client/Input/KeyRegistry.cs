/*
 * Declares key contexts and sections, and a KeyPlan holding paths, another entry and its id, with
 * a Kind of Same, Free, Swap or Refused.
 */
using UnityEngine.InputSystem;

namespace Perimeter.Client.Input
{
    public enum KeyContext { General, Placement, Command, Menu }
    public enum KeySection { Camera, Selection, Building, Orders, Interface }

    public struct KeyPlan
    {
        public KeyPlanKind Kind;
        public string Path;
        public string OldPath;
        public string OtherId;
        public KeyEntry Other;
    }

    public enum KeyPlanKind { Same, Free, Swap, Refused }
}

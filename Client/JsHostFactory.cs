using System;

namespace Perimeter.Client
{
    // The player code's JavaScript seam. A project registers the factory for its JS host once from its own
    // bootstrap code; Create then builds the host.
    public static class JsHostFactory
    {
        static Func<IJsHost> _create;

        // The registered host's name, for logs; null means no host ships.
        public static string Registered { get; private set; }

        public static void Register(string name, Func<IJsHost> create)
        {
            if (Registered != null && Registered != name)
            {
                UnityEngine.Debug.LogWarning("[rules] JS host " + name + " replaces " + Registered
                    + "; a project holds one host assembly");
            }
            Registered = name;
            _create = create;
        }

        public static IJsHost Create()
        {
            if (_create == null)
            {
                throw new InvalidOperationException("no JS host registered: the project needs one host "
                    + "assembly under Core/Rules (ClearScript or Puerts)");
            }
            return _create.Invoke();
        }
    }
}

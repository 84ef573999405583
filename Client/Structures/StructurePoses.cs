/*
 * Declares a four-value work gate enum and a beam given by start and end points.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    public enum WorkGate { None, Machine, Powered, Shield }

    public struct FactoryBeam
    {
        public Vector3 From;
        public Vector3 To;
    }
}

/*
 * Keeps one static list of FactoryBeam segments shared by all callers, sized initially for
 * sixteen.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    public static class FactoryBeams
    {
        public static readonly System.Collections.Generic.List<FactoryBeam> Segments =
            new System.Collections.Generic.List<FactoryBeam>(16);
    }
}

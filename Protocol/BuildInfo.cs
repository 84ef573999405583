/*
 * Holds a protocol version number and a rules hash as compile-time constants.
 */
using System.Runtime.CompilerServices;
using Colyseus.Schema;
using UnityEngine;

namespace Perimeter.Protocol
{
    public static class BuildInfo
    {
        public const int ProtocolVersion = 74;
        public const string RulesHash = "2daffa6fa04f4116";
    }
}

/*
 * Lists MessagePack value kinds plus End; members are numbered zero through nine.
 */
using System;
using UnityEngine.Scripting;

namespace Perimeter.Client
{
    public enum MsgPackKind { End, Nil, Bool, Int, Float, String, Binary, Array, Map, Ext }
}

using Perimeter.Client.Packed;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Units
{
}

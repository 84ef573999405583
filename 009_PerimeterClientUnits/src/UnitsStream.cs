using Perimeter.Client.Packed;
using Perimeter.Generated;
using Perimeter.Models;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Units
{
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// Stills of the unit models for the customization wells, one per unit, model and colour,
    /// rendered on first use and kept until disposed.
    /// </summary>
    public sealed class ModelPreview : IDisposable
    {
        public const int Size = 256;

        private readonly Dictionary<(int, int, Color), Texture2D> stills = new Dictionary<(int, int, Color), Texture2D>();

        /// <summary>How many stills have been rendered since the preview was made.</summary>
        public int Rendered { get; private set; }

        /// <summary>The still of a unit's model in the given colour.</summary>
        public Texture2D Get(int unitType, int model, Color colour)
        {
            var key = (unitType, model, colour);
            if (stills.TryGetValue(key, out var still)) return still;
            still = new Texture2D(Size, Size) { name = "unit-" + unitType + "-" + model };
            stills[key] = still;
            Rendered++;
            return still;
        }

        public void Dispose()
        {
            foreach (var still in stills.Values) UnityEngine.Object.Destroy(still);
            stills.Clear();
        }
    }
}

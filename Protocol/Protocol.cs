/*
 * Defines three Colyseus schema classes that the client decodes from synchronized room state:
 * stored stock amounts, one titanium cell, and wave HUD data. Each Type attribute gives a field's
 * index and wire type. Decoding relies on those indices and types matching the encoding side, so
 * renumbering, reordering or retyping a field breaks synchronization. Schema "number" fields
 * arrive as double, even for counts and ticks.
 */
using System;
using Colyseus.Schema;
using UnityEngine.Scripting;

namespace Perimeter.Protocol
{
    public class StockState : Schema
    {
        /// <summary>
        /// Indices run from 0 to 17 without gaps, so a new field should take the next free index
        /// rather than shift existing ones.
        /// </summary>
        [Type(0, "number")] public double ironBarsStored = default;
        [Type(1, "number")] public double ammoStored = default;
        [Type(2, "number")] public double crystaliteChargeStored = default;
        [Type(3, "number")] public double shellStored = default;
        [Type(4, "number")] public double ironOreStored = default;
        [Type(5, "number")] public double crystaliteOreStored = default;
        [Type(6, "number")] public double titaniteOreStored = default;
        [Type(7, "number")] public double alloyStored = default;
        [Type(8, "number")] public double controlModulesStored = default;
        [Type(9, "number")] public double fluxCellsStored = default;
        [Type(10, "number")] public double shieldCoresStored = default;
        [Type(11, "number")] public double ironPlatesStored = default;
        [Type(12, "number")] public double titaniumBarsStored = default;
        [Type(13, "number")] public double titaniumPlatesStored = default;
        [Type(14, "number")] public double alloyPlatesStored = default;
        [Type(15, "number")] public double titaniumLatticesStored = default;
        [Type(16, "number")] public double crystaliteBarsStored = default;
        [Type(17, "number")] public double ferroliteStored = default;

        /// <summary>
        /// Preserve stops Unity's code stripping from removing this empty constructor, which the
        /// schema decoder needs in order to create instances.
        /// </summary>
        [Preserve]
        public StockState()
        {
        }
    }

    public class TitaniumCellState : Schema
    {
        [Type(0, "number")] public double remaining = default;
        [Type(1, "boolean")] public bool scarred = default;

        [Preserve]
        public TitaniumCellState()
        {
        }
    }

    public class WaveHudState : Schema
    {
        [Type(0, "number")] public double faction = default;
        /// <summary>
        /// String fields stay null until a value is received, so code that reads them should allow
        /// for null.
        /// </summary>
        [Type(1, "string")] public string airForecast = default;
        [Type(2, "number")] public double waveNumber = default;
        [Type(3, "string")] public string wavePhase = default;
        [Type(4, "number")] public double nextWaveAtTick = default;
        [Type(5, "number")] public double enemiesAlive = default;
        [Type(6, "number")] public double subWaveIndex = default;
        [Type(7, "number")] public double subWaveCount = default;
        [Type(8, "string")] public string corridorThreat = default;
        [Type(9, "string")] public string inboundEdges = default;

        [Preserve]
        public WaveHudState()
        {
        }
    }
}

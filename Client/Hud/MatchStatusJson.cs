/*
 * Parses persisted match-status JSON with JsonUtility into a MatchInfo. The JSON keys must match
 * the DTO field names exactly, and missing keys keep the DTO's defaults. If the text does not
 * parse or yields null, TryRead returns false and leaves MatchInfo unchanged. Otherwise it
 * overwrites every field it sets, including the nested result.
 */
using System;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// <summary>Persisted match status plus optional result report.</summary>
    internal static class MatchStatusJson
    {
        [Serializable]
        private sealed class ResultDto
        {
            public int tick;
            public int wavesCleared;
            public int waveReached;
            public double hqHp;
            public double seed;
            public string outcome = "";
            public string faction = "";
        }

        [Serializable]
        private sealed class StateDto
        {
            public string id = "";
            public double seed;
            public ResultDto result;
            public int wavesCleared;
            public bool finalPreparation;
            public int cleanupTicks;
            public bool revealRemaining;
        }

        public static bool TryRead(string json, MatchInfo into)
        {
            StateDto row;
            try
            {
                row = JsonUtility.FromJson<StateDto>(json);
            }
            catch (ArgumentException)
            {
                // JsonUtility reports malformed text with ArgumentException, which is treated as
                // an unreadable status.
                return false;
            }
            if (row == null) return false;
            into.Known = true;
            into.Id = row.id ?? "";
            into.Seed = row.seed;
            into.WavesCleared = row.wavesCleared;
            into.FinalPreparation = row.finalPreparation;
            into.CleanupTicks = row.cleanupTicks;
            into.RevealRemaining = row.revealRemaining;
            // A result only counts when it has a non-empty outcome.
            into.HasResult = row.result != null && !string.IsNullOrEmpty(row.result.outcome);
            // When no result block is present, a blank DTO stands in, so Result is reset to zeros
            // and empty strings rather than keeping values from an earlier read.
            var source = row.result ?? new ResultDto();
            into.Result.Outcome = source.outcome ?? "";
            into.Result.Tick = source.tick;
            into.Result.WavesCleared = source.wavesCleared;
            into.Result.WaveReached = source.waveReached;
            into.Result.HqHp = source.hqHp;
            into.Result.Seed = source.seed;
            into.Result.Faction = source.faction ?? "";
            return true;
        }
    }
}

namespace Perimeter.Audio.Dsp;

/// <summary>Score constants and key helpers shared by the music voices.</summary>
public static class MusicScore
{
	public const int StepsPerBar = 16;
	public const int BarsPerLoop = 8;
	public const int Rest = -1;

	public const int StingerWaveStart = 1;
	public const int StingerWaveCleared = 2;
	public const int StingerVictory = 3;
	public const int StingerDefeat = 4;
	public const int StingerBoss = 5;

	/// <summary>True when the note lies in the natural minor scale on the tonic.</summary>
	public static bool InScale(int note)
	{
		// The double modulo keeps negative notes in 0..11. Example: -2 gives 10.
		switch (((note % 12) + 12) % 12)
		{
			case 0: case 2: case 3: case 5: case 7: case 8: case 10: return true;
			default: return false;
		}
	}

	/// <summary>
	/// Semitones to the third above a chord root in the minor key: a major third on
	/// III, VI and VII, a minor third elsewhere.
	/// </summary>
	public static int Third(int root)
	{
		var pc = ((root % 12) + 12) % 12;
		// Pitch classes 3, 8 and 10 are III, VI and VII of the natural minor.
		return pc is 3 or 8 or 10 ? 4 : 3;
	}
}

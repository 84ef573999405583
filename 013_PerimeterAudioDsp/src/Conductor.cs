namespace Perimeter.Audio.Dsp;

/// <summary>
/// Drives the arrangement bar by bar: the chord progression, drum, bass, pluck and lead
/// rhythms drawn from small random pools, and the victory stinger.
///
/// The rhythm is not a fixed 16-slot loop. Each beat has a pool of small cells the
/// conductor chooses among at random, so the parts vary bar to bar.
/// </summary>
public struct Conductor
{
	public const int Steps = 16;
	public const int SectionBars = 8;
	public const int Rest = -1;
	public const int Progressions = 8;
	/// <summary>
	/// Index 8 is one past the regular count of progressions, matching the boss table in
	/// ProgressionRoot.
	/// </summary>
	public const int BossProgression = 8;
	/// <summary>
	/// The lead's range in scale degrees: Scale(3) = 5 and Scale(11) = 17 semitones above the
	/// tonic.
	/// </summary>
	public const int LeadLow = 3;
	public const int LeadHigh = 11;
	public const int StingerSteps = 48;

	uint _rng;
	int _bar;
	int _progression;
	int _rhythmA;
	int _rhythmB;
	int _fillA;
	int _fillB;
	int _kick;
	int _kickBusy;
	int _ghost;
	int _hatOpen;
	int _leadRhythm;
	int _leadPos;
	int _pluckRhythm;
	bool _breakdown;
	bool _lead;
	bool _boss;
	bool _menu;
	bool _restart;
	int _root;
	int _openMask;
	int _fillMask;
	unsafe fixed sbyte _pluckShape[8];
	unsafe fixed sbyte _riff[16];
	unsafe fixed sbyte _leadNotes[16];
	unsafe fixed sbyte _pluck[16];

	public int Bar => _bar;
	public int BarInSection => _bar % SectionBars;
	public int Section => _bar / SectionBars;
	public int Root => _root;
	public int Progression => _progression;
	public bool Breakdown => _breakdown;

	public bool Lead => _lead || _boss || _menu;
	public void SetMenu(bool menu) => _menu = menu;

	public bool Boss => _boss;

	/// <summary>Switch to or from the boss progression, restarting the arrangement.</summary>
	public void SetBoss(bool boss)
	{
		// After Init, _bar is -1, so changing the boss flag before any bar has played does not
		// request a restart.
		if (boss != _boss && _bar >= 0) _restart = true;
		_boss = boss;
	}

	/// <summary>Start the arrangement again from section 0 on the next bar.</summary>
	public void Restart() => _restart = true;

	/// <summary>Step on which the open-hat one-shot sits, for the last completed bar.</summary>
	public int HatOpenStep => _hatOpen;
	/// <summary>Kick step mask for the bar that is starting (includes the breakdown).</summary>
	public int KickMask => _breakdown ? 1 << 0 | 1 << 10 : KickPattern(_kick);
	/// <summary>Mask of the step on which the low kick sits, or 0 in the breakdown.</summary>
	public int KickBusyMask => _breakdown ? 0 : 1 << _kickBusy;
	/// <summary>
	/// Backbeat on steps 4 and 12. The breakdown keeps a single hit on step 8.
	/// </summary>
	public int SnareMask => _breakdown ? 1 << 8 : 1 << 4 | 1 << 12;
	public int GhostMask => _breakdown ? 0 : GhostPattern(_ghost);
	public int FillMask => _fillMask;

	/// <summary>Steps in the stinger last built, at most StingerSteps.</summary>
	public int StingerLength => _stingLength;

	uint _stingRng;
	int _stingLength;
	int _stingLast;
	uint _stingCrash;

	/// <summary>True on steps below 32 that get a crash hit.</summary>
	public bool StingerCrash(int step) => step >= 0 && step < 32 && (_stingCrash & 1u << step) != 0;
	/// <summary>True on the stinger's last chord step.</summary>
	public bool StingerFinal(int step) => step == _stingLast;

	/// <summary>Random draw from the stinger's own generator.</summary>
	int Pick(int count)
	{
		// Xorshift32. A zero state never leaves zero, so Init keeps _stingRng nonzero.
		_stingRng ^= _stingRng << 13;
		_stingRng ^= _stingRng >> 17;
		_stingRng ^= _stingRng << 5;
		return (int)((_stingRng >> 8) % (uint)count);
	}

	unsafe fixed sbyte _sting[48];
	unsafe fixed byte _stingSnare[48];

	public bool RiffOpen(int step) => (_openMask >> step & 1) != 0;

	public void Init(uint seed)
	{
		// Xorshift needs a nonzero state, so a zero seed is replaced by a fixed nonzero one.
		_rng = seed == 0 ? 0x9E3779B9u : seed;
		// The stinger has its own stream, so building a stinger does not shift the bar-by-bar
		// draws. It gets the same zero guard.
		_stingRng = _rng ^ 0xA511E9B3u;
		if (_stingRng == 0) _stingRng = 0x01234567u;
		_stingLength = 0;
		// Warm-up draws let small or nearby seeds spread out before the first bar.
		for (var i = 0; i < 8; i++) Next(2);
		// -1 marks that no bar has played yet. SetBoss checks for it.
		_bar = -1;
		_progression = -1;
		// 7 is the middle of LeadLow..LeadHigh (3..11).
		_leadPos = 7;
		_breakdown = false;
	}

	int Next(int count)
	{
		_rng ^= _rng << 13;
		_rng ^= _rng >> 17;
		_rng ^= _rng << 5;
		return (int)((_rng >> 8) % (uint)count);
	}

	/// <summary>Semitones above the tonic of a degree of the natural minor scale, seven degrees an octave.</summary>
	public static int Scale(int degree)
	{
		// Expects degree >= 0, because C# division and remainder truncate toward zero.
		var octave = degree / 7;
		var step = degree % 7;
		var semis = step switch
		{
			0 => 0,
			1 => 2,
			2 => 3,
			3 => 5,
			4 => 7,
			5 => 8,
			_ => 10,
		};
		// Example: degree 9 gives octave 1 and step 2, so 3 + 12 = 15.
		return semis + 12 * octave;
	}

	/// <summary>The scale degree whose note is <paramref name="root"/>, for placing a chord on the melody grid.</summary>
	public static int DegreeOf(int root) => root switch { 3 => 2, 5 => 3, 7 => 4, 8 => 5, 10 => 6, _ => 0 };

	/// <summary>Semitones above the tonic of a chord, by chord index.</summary>
	public static int ChordRoot(int index) => index switch
	{
		0 => 0,
		1 => 3,
		2 => 5,
		3 => 7,
		4 => 8,
		5 => 10,
		6 => 12,
		7 => 15,
		8 => 17,
		_ => 19,
	};
	/// <summary>
	/// Only first-octave roots are mapped. Any other value, including 0, gives index 0.
	/// </summary>
	static int ChordIndex(int root) => root switch { 3 => 1, 5 => 2, 7 => 3, 8 => 4, 10 => 5, _ => 0 };

	/// <summary>
	/// The chord index of a bar in a progression. Each progression packs eight bars,
	/// four bits each, the first bar in the low digit. Progression 8 is the boss's;
	/// any other index without a table of its own takes the default one.
	/// </summary>
	public static int ProgressionRoot(int progression, int bar)
	{
		var packed = progression switch
		{
			0 => 0xA5008300u,
			1 => 0xA300A800u,
			2 => 0xA8305A30u,
			3 => 0x8A003000u,
			4 => 0x7580A380u,
			5 => 0x78A0A8A0u,
			6 => 0xA8005500u,
			8 => 0x73007800u,
			_ => 0xAA308530u,
		};
		// Example: progression 0 (0xA5008300), bar 3, reads digit 8, and ChordRoot(8) = 17.
		return (int)(packed >> 4 * (bar % SectionBars) & 15);
	}

	/// <summary>A rhythm cell: one beat's four steps, bit 0 = the beat's first step.</summary>
	static int Cell(int index) => index switch
	{
		0 => 0b_1011,
		1 => 0b_0101,
		2 => 0b_1101,
		3 => 0b_0111,
		4 => 0b_1001,
		5 => 0b_0001,
		6 => 0b_1010,
		_ => 0b_1111,
	};

	int DrawCell(bool first)
	{
		// Weighted out of 18: cells 0 and 1 get four chances, cell 2 three, cells 3 and 4 two,
		// cells 5 to 7 one each.
		var draw = Next(18);
		var index = draw switch
		{
			< 4 => 0,
			< 8 => 1,
			< 11 => 2,
			< 13 => 3,
			< 15 => 4,
			< 16 => 5,
			< 17 => 6,
			_ => 7,
		};
		// The opening cell keeps its downbeat.
		if (first && index == 6) index = 0;
		return Cell(index);
	}

	static int Count(int mask)
	{
		var count = 0;
		for (var i = 0; i < Steps; i++) count += mask >> i & 1;
		return count;
	}

	int DrawRhythm()
	{
		// A cell for each beat of the bar. A pool alone can land on a bar that is too sparse
		// or too busy; the filter keeps a regular but varying beat.
		var rhythm = 0;
		for (var attempt = 0; attempt < 8; attempt++)
		{
			rhythm = 0;
			// Beat b takes bits 4b..4b+3, so step = 4 * beat + bit.
			for (var beat = 0; beat < 4; beat++) rhythm |= DrawCell(beat == 0) << 4 * beat;
			var count = Count(rhythm);
			// If none of the eight tries lands on 7 to 12 hits, the last draw is kept anyway.
			if (count >= 7 && count <= 12) break;
		}
		return rhythm;
	}

	/// <summary>Replaces one beat's cell, keeping the other three.</summary>
	int Redraw(int rhythm, int beat) => rhythm & ~(15 << 4 * beat) | DrawCell(false) << 4 * beat;

	/// <summary>
	/// The chord-index step of one note of a four-note fill shape. Each shape holds one
	/// hexadecimal digit a note, the first note in the low digit.
	/// </summary>
	static int FillOffset(int shape, int position)
	{
		var packed = shape switch
		{
			0 => 0b_0010_0001_0010_0001,
			1 => 0b_0001_0010_0001_0010,
			2 => 0b_0010_0011_0010_0001,
			3 => 0b_0000_0001_0010_0011,
			4 => 0b_0001_0001_0010_0010,
			5 => 0b_0001_0010_0011_0100,
			6 => 0b_0000_0010_0000_0001,
			_ => 0b_0000_0011_0000_0011,
		};
		// position wraps at 4. Example: shape 5 (0x1234) gives offsets 4, 3, 2, 1 for positions 0
		// to 3.
		return packed >> 4 * (position & 3) & 15;
	}

	/// <summary>
	/// Semitones above a chord's root of one of its tones, by index: root, fifth,
	/// octave, tenth, twelfth and two octaves.
	/// </summary>
	static int ChordTone(int index, int third) => index switch
	{
		0 => 0,
		1 => 7,
		2 => 12,
		3 => 12 + third,
		4 => 19,
		_ => 24,
	};

	/// <summary>Where the fill lands, by chord index, and how it walks there.</summary>
	unsafe static int FillNote(int shape, int root, int position)
	{
		if (shape == 8 && root == 0)
		{
			// On the tonic, shape 8 returns semitones directly, not chord indices through
			// ChordRoot.
			return (position & 3) switch { 0 => 7, 1 => 6, 2 => 5, _ => 3 };
		}
		if (shape == 8) shape = 3;
		var chord = ChordIndex(root);
		// The largest sum is index 5 plus offset 4 = 9, which ChordRoot maps to 19 through its
		// default arm.
		return ChordRoot(chord + FillOffset(shape, position));
	}

	/// <summary>
	/// Every kick pattern hits steps 0 and 8.
	/// </summary>
	static int KickPattern(int index) => index switch
	{
		0 => 1 << 0 | 1 << 8 | 1 << 10,
		1 => 1 << 0 | 1 << 6 | 1 << 8,
		2 => 1 << 0 | 1 << 3 | 1 << 8 | 1 << 11,
		3 => 1 << 0 | 1 << 8 | 1 << 14,
		_ => 1 << 0 | 1 << 7 | 1 << 8 | 1 << 10,
	};

	/// <summary>
	/// No ghost pattern uses the snare steps 4 and 12 or the downbeats 0 and 8.
	/// </summary>
	static int GhostPattern(int index) => index switch
	{
		0 => 1 << 7 | 1 << 14 | 1 << 15,
		1 => 1 << 9 | 1 << 15,
		2 => 1 << 7 | 1 << 9,
		_ => 1 << 2 | 1 << 14,
	};

	static int PluckPattern(int index) => index switch
	{
		0 => 1 << 0 | 1 << 3 | 1 << 6 | 1 << 8 | 1 << 11 | 1 << 14,
		1 => 1 << 0 | 1 << 3 | 1 << 6 | 1 << 10 | 1 << 14,
		2 => 1 << 0 | 1 << 4 | 1 << 6 | 1 << 10 | 1 << 12,
		_ => 1 << 0 | 1 << 2 | 1 << 6 | 1 << 8 | 1 << 12 | 1 << 14,
	};

	/// <summary>
	/// A chord tone of the chord on <paramref name="rootDegree"/> within the lead's range:
	/// a random one at most three degrees from <paramref name="from"/>, else the nearest.
	/// With <paramref name="move"/> set, <paramref name="from"/> itself is never chosen.
	/// </summary>
	int ChordDegree(int from, int rootDegree, bool move)
	{
		var pick = -1;
		var seen = 0;
		var nearest = -1;
		var best = 99;
		for (var degree = LeadLow; degree <= LeadHigh; degree++)
		{
			// Wrapped to 0..6 so degrees below the root still classify. 0, 2 and 4 are the triad's
			// root, third and fifth.
			var interval = ((degree - rootDegree) % 7 + 7) % 7;
			if (interval != 0 && interval != 2 && interval != 4) continue;
			var distance = degree > from ? degree - from : from - degree;
			if (move && distance == 0) continue;
			if (distance < best)
			{
				best = distance;
				nearest = degree;
			}
			if (distance <= 3)
			{
				seen++;
				// Reservoir draw: the n-th candidate within reach replaces the pick with chance
				// 1/n, so each is equally likely.
				if (Next(seen) == 0) pick = degree;
			}
		}
		// If no tone lies within three degrees, the nearest one is used. If there is no candidate
		// at all, from is returned unchanged.
		if (pick < 0) return nearest < 0 ? from : nearest;
		return pick;
	}

	/// <summary>A random step of the lead from its last degree, turned back at the edges of its range.</summary>
	int Walk()
	{
		var move = Next(4) switch
		{
			0 => -1,
			1 => 1,
			2 => -2,
			_ => 2,
		};
		var next = _leadPos + move;
		// An overshoot is reflected inward, not clamped. Example: from 3 with -2 gives 1, which
		// becomes 4.
		if (next < LeadLow) next = LeadLow + 1;
		if (next > LeadHigh) next = LeadHigh - 1;
		return next;
	}
}

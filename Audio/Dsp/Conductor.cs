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
	unsafe fixed sbyte _riff[Steps];
	unsafe fixed sbyte _leadNotes[Steps];
	unsafe fixed sbyte _pluck[Steps];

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

	unsafe fixed sbyte _sting[StingerSteps];
	unsafe fixed byte _stingSnare[StingerSteps];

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

	/// <summary>Riff note on a step, in semitones above the tonic, or Rest.</summary>
	public unsafe int Riff(int step) => _riff[step & 15];
	/// <summary>Lead note starting on a step, as a scale degree, or Rest where the line holds.</summary>
	public unsafe int LeadNote(int step) => _leadNotes[step & 15];
	/// <summary>Pluck note on a step, in semitones above the tonic, or Rest.</summary>
	public unsafe int PluckNote(int step) => _pluck[step & 15];
	/// <summary>Stinger chord on a step, in semitones above the tonic, or Rest.</summary>
	public unsafe int StingerNote(int step) => step >= 0 && step < _stingLength ? _sting[step] : Rest;
	public unsafe bool StingerSnare(int step) => step >= 0 && step < _stingLength && _stingSnare[step] != 0;

	/// <summary>
	/// Starts the next bar and draws what it plays. A new section, or a restart, picks its
	/// progression and its pools; each bar then takes its chord, riff, fills, lead line and
	/// pluck line from them. <paramref name="intensity"/> is the music's level for the bar.
	/// </summary>
	public unsafe void NextBar(float intensity)
	{
		if (_restart)
		{
			_restart = false;
			_bar = -1;
		}
		_bar++;
		var inSection = BarInSection;
		if (inSection == 0)
		{
			// A new section never repeats the last progression; the boss keeps its own.
			var last = _progression;
			_progression = _boss ? BossProgression : Next(Progressions);
			if (!_boss && _progression == last) _progression = (_progression + 1) % Progressions;
			_rhythmA = DrawRhythm();
			_rhythmB = DrawRhythm();
			_leadRhythm = DrawRhythm();
			_fillA = Next(9);
			_fillB = Next(8);
			_kick = Next(5);
			_ghost = Next(4);
			_pluckRhythm = Next(4);
			for (var i = 0; i < 8; i++) _pluckShape[i] = (sbyte)Next(6);
			// The lead takes every other section, and every section once the fight is hot.
			_lead = Section % 2 == 1 || intensity > 0.8f;
		}
		// The first two bars of every third section strip down.
		_breakdown = !_boss && Section % 3 == 2 && inSection < 2;
		_root = ChordRoot(ProgressionRoot(_progression, inSection));
		var third = MusicScore.Third(_root);
		// The low kick and the open hat sit on the last sixteenth and the off-beat eighth of a beat.
		_kickBusy = 4 * Next(4) + 3;
		_hatOpen = 4 * Next(4) + 2;

		// The section's two rhythms alternate; its second half changes one beat of them.
		var rhythm = (inSection & 1) == 0 ? _rhythmA : _rhythmB;
		if (inSection >= SectionBars / 2) rhythm = Redraw(rhythm, 1 + Next(3));
		// The last bar of a section, and its middle when the fight is hot, walk to the next chord.
		_fillMask = 0;
		var shape = 0;
		if (inSection == SectionBars - 1)
		{
			_fillMask = DrawCell(false) << 12;
			shape = _fillA;
		}
		else if (inSection == SectionBars / 2 - 1 && intensity > 0.6f)
		{
			_fillMask = DrawCell(false) << 12;
			shape = _fillB;
		}
		var next = ChordRoot(ProgressionRoot(_progression, inSection + 1));
		var position = 0;
		var played = 0;
		for (var s = 0; s < Steps; s++)
		{
			var bit = 1 << s;
			if ((_fillMask & bit) != 0) _riff[s] = (sbyte)FillNote(shape, next, position++);
			// One hit in six, never the downbeat, jumps the octave.
			else if ((rhythm & bit) != 0) _riff[s] = (sbyte)(_root + (s > 0 && Next(6) == 0 ? 12 : 0));
			else _riff[s] = Rest;
			if (_riff[s] != Rest) played |= bit;
		}
		// A hit followed by a rest rings open; one followed by another hit is muted.
		_openMask = played & ~(played >> 1);

		// The lead lands on a chord tone on each beat and walks between, on eighths (quarters in the menu).
		var onsets = Lead ? _leadRhythm & (_menu ? 0x1111 : 0x5555) | 1 : 0;
		var rootDegree = DegreeOf(_root % 12);
		for (var s = 0; s < Steps; s++)
		{
			_leadNotes[s] = Rest;
			if ((onsets >> s & 1) == 0) continue;
			_leadPos = (s & 3) == 0 ? ChordDegree(_leadPos, rootDegree, s > 0) : Walk();
			_leadNotes[s] = (sbyte)_leadPos;
		}

		// The pluck arpeggiates the chord in the section's shape.
		var pattern = PluckPattern(_pluckRhythm);
		var n = 0;
		for (var s = 0; s < Steps; s++)
			_pluck[s] = (pattern >> s & 1) != 0 ? (sbyte)(_root + ChordTone(_pluckShape[n++ & 7], third)) : (sbyte)Rest;
	}

	/// <summary>
	/// Builds the stinger of a kind (MusicScore.Stinger*): chord hits on a rhythm, a snare build
	/// and crashes, ending on a chord that rings. Its variations come from the stinger's own stream.
	/// </summary>
	public unsafe void BuildStinger(int kind)
	{
		for (var i = 0; i < StingerSteps; i++)
		{
			_sting[i] = Rest;
			_stingSnare[i] = 0;
		}
		_stingCrash = 1u;
		switch (kind)
		{
			case MusicScore.StingerVictory:
				// Dotted eighths climbing from VI or iv over two bars, a snare roll, then the
				// octave tonic rings through the third bar.
				var start = Pick(2) == 0 ? 8 : 5;
				for (var s = 0; s < 32; s += 3) _sting[s] = (sbyte)(s < 16 ? start : start + 2);
				for (var s = 24 + 2 * Pick(3); s < 32; s++) _stingSnare[s] = 1;
				_stingCrash |= 1u << 16;
				_stingLast = 32;
				_sting[_stingLast] = 12;
				_stingLength = StingerSteps;
				break;
			case MusicScore.StingerDefeat:
				// Falling a chord a half bar down to the tonic.
				for (var i = 0; i < 4; i++) _sting[8 * i] = i switch { 0 => 7, 1 => 5, 2 => 3, _ => 0 };
				_stingLast = 24;
				_stingLength = 32;
				break;
			case MusicScore.StingerWaveStart:
				// Three hits on the tonic, then a snare roll into the band.
				_sting[0] = _sting[3] = _sting[6] = 0;
				for (var s = 8; s < 16; s++) _stingSnare[s] = 1;
				_stingLast = 6;
				_stingLength = 16;
				break;
			case MusicScore.StingerWaveCleared:
				// One chord on III or VI, left to ring.
				_sting[0] = (sbyte)(Pick(2) == 0 ? 3 : 8);
				_stingLast = 0;
				_stingLength = 16;
				break;
			case MusicScore.StingerBoss:
				// Eighths hammered on the tonic, a roll, then VI rings.
				for (var s = 0; s < 12; s += 2) _sting[s] = 0;
				for (var s = 12; s < 16; s++) _stingSnare[s] = 1;
				_stingCrash |= 1u << 16;
				_stingLast = 16;
				_sting[_stingLast] = 8;
				_stingLength = 32;
				break;
			default:
				_stingCrash = 0;
				_stingLast = -1;
				_stingLength = 0;
				break;
		}
	}
}

/*
 * Splits a comma-separated list of mount entries, each either a bare name or name:target, into
 * MountAim values with the name interned from the source text and the target parsed as a number.
 * An entry with no colon gets a NaN target. TryGetTargetId then accepts only targets that pass
 * JsNumber.IsInt32.
 */
using System.Collections.Generic;

namespace Perimeter.Client.Packed
{
	public struct MountAim
	{
		public string Mount;
		public double Target;

		/// <summary>
		/// Gives 0 and false for NaN or any other target that fails JsNumber.IsInt32.
		/// </summary>
		public bool TryGetTargetId(out int id)
		{
			if (JsNumber.IsInt32(Target))
			{
				id = (int)Target;
				return true;
			}
			id = 0;
			return false;
		}
	}

	public static class PackedMountAims
	{
		public static int Parse(string packed, List<MountAim> into)
		{
			into.Clear();
			if (string.IsNullOrEmpty(packed))
			{
				return 0;
			}
			Segments entries = new Segments(packed, ',');
			while (entries.MoveNext())
			{
				int colon = PackedText.IndexOf(packed, ':', entries.Start, entries.End);
				MountAim aim = default(MountAim);
				if (colon < 0)
				{
					aim.Mount = PackedText.Intern(packed, entries.Start, entries.End);
					aim.Target = double.NaN;
				}
				else
				{
					aim.Mount = PackedText.Intern(packed, entries.Start, colon);
					// Text after a second colon is ignored, so "gun:12:x" yields the target 12.
					int second = PackedText.IndexOf(packed, ':', colon + 1, entries.End);
					aim.Target = JsNumber.Parse(packed, colon + 1, second < 0 ? entries.End : second);
				}
				into.Add(aim);
			}
			return into.Count;
		}
	}
}

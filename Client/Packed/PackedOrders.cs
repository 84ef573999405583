/*
 * Turns a string of order records into ParsedOrder entries, silently dropping any record that
 * fails validation.
 */
using System.Collections.Generic;

namespace Perimeter.Client.Packed
{
	/// <summary>
	/// Reads orders packed as kind:x:y:target, separated by ';'.
	/// </summary>
	public static class PackedOrders
	{
		public static int Parse(string packed, List<ParsedOrder> into)
		{
			into.Clear();
			if (string.IsNullOrEmpty(packed))
			{
				return 0;
			}
			Segments orders = new Segments(packed, ';');
			while (orders.MoveNext())
			{
				Segments fields = new Segments(packed, orders.Start, orders.End, ':');
				int count = 0;
				double kind = 0, x = 0, y = 0, target = 0;
				// count keeps rising past four, so a record with extra fields fails the count
				// check below instead of being truncated.
				for (; fields.MoveNext(); count++)
				{
					switch (count)
					{
						case 0:
							kind = fields.Number();
							break;
						case 1:
							x = fields.Number();
							break;
						case 2:
							y = fields.Number();
							break;
						case 3:
							target = fields.Number();
							break;
					}
				}
				// Keeps only records of exactly four fields with an integer kind, finite
				// coordinates and a non-negative integer target; "2:10.5:3:0" is kept, while
				// "2:10.5:3:-1" and "2:10.5" are dropped.
				if (count == 4 && JsNumber.IsInt32(kind) && JsNumber.IsFinite(x) && JsNumber.IsFinite(y)
					&& JsNumber.IsInt32(target) && target >= 0)
				{
					into.Add(new ParsedOrder
					{
						Kind = (int)kind,
						X = x,
						Y = y,
						TargetId = (int)target,
					});
				}
			}
			return into.Count;
		}
	}
}

/*
 * Checks that MessageSender packs messages as MessagePack maps whose values read back with the
 * expected kinds. The Capture sink keeps the type of each send and a copy of its payload trimmed
 * to length. ReadMap then decodes that copy into a dictionary from each key to its kind and value,
 * and asserts that nothing is left over.
 */
using System.Collections.Generic;
using Perimeter.Client;
using Perimeter.Protocol;
using Xunit;

namespace Perimeter.Tests
{
	public class ProtocolTests
	{
		sealed class Capture : IMessageSink
		{
			public string Type;
			public byte[] Bytes;
			public void SendPacked(string type, byte[] payload, int length)
			{
				Type = type;
				// The range copies just the first length bytes, because only those belong to the
				// message.
				Bytes = payload[..length];
			}
		}

		static Dictionary<string, (MsgPackKind kind, object value)> ReadMap(byte[] bytes)
		{
			var r = new MsgPackReader(bytes, 0, bytes.Length);
			var map = new Dictionary<string, (MsgPackKind, object)>();
			int n = r.ReadMapHeader();
			for (int i = 0; i < n; i++)
			{
				string key = r.ReadString();
				MsgPackKind kind = r.PeekKind();
				// Any kind not listed is read as a double, so Int and Float values both compare as
				// doubles; Nil gives null and arrays give a List<double>.
				object value = kind switch
				{
					MsgPackKind.Bool => r.ReadBool(),
					MsgPackKind.String => r.ReadString(),
					MsgPackKind.Array => ReadNumbers(ref r),
					MsgPackKind.Nil => r.TryReadNil() ? null : "?",
					_ => r.ReadDouble(),
				};
				map[key] = (kind, value);
			}
			// AtEnd confirms the map header's count covered every byte, so no extra trailing
			// fields went unread.
			Assert.True(r.AtEnd);
			return map;
		}

		static List<double> ReadNumbers(ref MsgPackReader r)
		{
			var list = new List<double>();
			int n = r.ReadArrayHeader();
			for (int i = 0; i < n; i++) list.Add(r.ReadDouble());
			return list;
		}

		[Fact]
		public void PlacedStructureReadsBackWithEveryNumberKind()
		{
			var sink = new Capture();
			var sender = new MessageSender(sink) { ViewTick = 70000 };
			// The values span several encodings: 70000 and 300 don't fit in one byte, -1 is
			// negative, 2.5 has a fraction, and the list runs from -40000 up to 4294967296, which
			// is above the 32-bit unsigned range.
			int id = sender.SendPlaceStructure(8, 300, 7, -1, queue: true, builderUnitId: 2.5, builderUnitIds: new double[] { -200, -40000, 4294967296 });
			Assert.Equal("placeStructure", sink.Type);
			var map = ReadMap(sink.Bytes);
			// Nine keys: the seven arguments and builderUnitIds, plus commandId and viewTick, less
			// the one argument not asserted by name.
			Assert.Equal(9, map.Count);
			Assert.Equal((double)id, map["commandId"].value);
			// 70000 must be written as Int and 2.5 as Float, even though both go in as numbers.
			Assert.Equal((MsgPackKind.Int, (object)70000.0), map["viewTick"]);
			Assert.Equal((MsgPackKind.Int, (object)300.0), map["x"]);
			Assert.Equal((MsgPackKind.Int, (object)(-1.0)), map["rot"]);
			Assert.Equal((MsgPackKind.Bool, (object)true), map["queue"]);
			Assert.Equal((MsgPackKind.Float, (object)2.5), map["builderUnitId"]);
			Assert.Equal(new List<double> { -200, -40000, 4294967296 }, map["builderUnitIds"].value);
			// Each send uses NextCommandId and then increments it.
			Assert.Equal(id + 1, sender.NextCommandId);
		}

		[Fact]
		public void LongStringsAndAbsentListsKeepTheirShape()
		{
			var sink = new Capture();
			var sender = new MessageSender(sink);
			// 300 characters is longer than MessagePack's fixstr (31 bytes) and str8 (255 bytes)
			// can hold, so this string needs the longer string header.
			string text = new string('x', 300);
			sender.SendChat(text);
			Assert.Equal("chat", sink.Type);
			Assert.Equal(text, ReadMap(sink.Bytes)["text"].value);

			sender.SendLobbyLoadout(null);
			var map = ReadMap(sink.Bytes);
			// A null list is sent as Nil rather than left out or sent as an empty array.
			Assert.Equal(MsgPackKind.Nil, map["cards"].kind);
		}
	}
}

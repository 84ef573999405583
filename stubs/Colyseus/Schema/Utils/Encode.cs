// Replacement for the network SDK's message encoding helper.
namespace Colyseus.Schema.Utils
{
	public static class Encode
	{
		/// <summary>The bytes that go before an already encoded message type: the protocol byte and the
		/// msgpack string header for the type's length.</summary>
		public static byte[] getInitialBytesFromEncodedType(byte[] encodedType, byte protocol)
		{
			int n = encodedType.Length;
			if (n < 32) return new[] { protocol, (byte)(0xA0 | n) };
			if (n < 0x100) return new[] { protocol, (byte)0xD9, (byte)n };
			if (n < 0x10000) return new[] { protocol, (byte)0xDA, (byte)(n >> 8), (byte)n };
			return new[] { protocol, (byte)0xDB, (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
		}
	}
}

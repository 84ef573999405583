// Replacement for the network SDK's serializers: what turns the room's state frames into its state.
using Colyseus.Schema;

namespace Colyseus
{
	public interface ISerializer<T>
	{
		void SetState(byte[] data, int offset);
		T GetState();
		void Patch(byte[] data, int offset);
		void Teardown();
		void Handshake(byte[] bytes, int offset);
	}

	/// <summary>Fills the schema classes from the plain state encoding (see Decoder).</summary>
	public class SchemaSerializer<T> : ISerializer<T> where T : Schema.Schema, new()
	{
		public Decoder<T> Decoder { get; } = new Decoder<T>();

		public void SetState(byte[] data, int offset) => Decoder.Decode(data, offset, full: true);
		public T GetState() => Decoder.State;
		public void Patch(byte[] data, int offset) => Decoder.Decode(data, offset, full: false);
		public void Teardown() => Decoder.Callbacks?.Clear();
		/// <summary>The plain encoding names fields by index, so the join frame carries no type description to check.</summary>
		public void Handshake(byte[] bytes, int offset) { }
	}
}

// Stand-in for the engine's TextAsset: the text and bytes of a file.
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] _bytes;

		public TextAsset() : this("") { }
		public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
		internal TextAsset(byte[] bytes, string name) { _bytes = bytes; this.name = name; }

		public string text => Encoding.UTF8.GetString(_bytes);
		public byte[] bytes => (byte[])_bytes.Clone();
		public long dataSize => _bytes.Length;
		public override string ToString() => text;
	}
}

// Stand-in for the engine's LocalKeyword and LocalKeywordSpace: a placeholder shader declares no keywords.
namespace UnityEngine.Rendering
{
	public readonly struct LocalKeyword
	{
		/// <summary>
		/// Always invalid here, while Unity marks a keyword the shader declares as valid.
		/// </summary>
		public LocalKeyword(Shader shader, string name) { this.name = name; isValid = false; }
		public string name { get; }
		public bool isValid { get; }
		public bool isOverridable => false;
		public override string ToString() => name;
	}

	public readonly struct LocalKeywordSpace
	{
		public LocalKeywordSpace(Shader shader) { }
		public LocalKeyword[] keywords => new LocalKeyword[0];
		public string[] keywordNames => new string[0];
		public int keywordCount => 0;
		public LocalKeyword FindKeyword(string name) => new LocalKeyword(null, name);
	}
}

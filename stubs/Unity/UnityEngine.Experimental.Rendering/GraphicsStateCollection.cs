// Stand-in for the engine's GraphicsStateCollection: a set of pipeline states kept as a count. The
// stand-in draws nothing, so a trace records no states; the file keeps the count.
using System.Globalization;
using System.IO;
using Unity.Jobs;

namespace UnityEngine.Experimental.Rendering
{
	public class GraphicsStateCollection
	{
		public GraphicsStateCollection() { }

		public GraphicsStateCollection(string filePath) => LoadFromFile(filePath);

		public int totalGraphicsStateCount { get; private set; }
		public bool isTracing { get; private set; }

		public bool LoadFromFile(string filePath)
		{
			if (!File.Exists(filePath)) return false;
			totalGraphicsStateCount = int.TryParse(File.ReadAllText(filePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
			return true;
		}

		public bool SaveToFile(string filePath)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
			File.WriteAllText(filePath, totalGraphicsStateCount.ToString(CultureInfo.InvariantCulture));
			return true;
		}

		public bool BeginTrace() => isTracing = true;

		public void EndTrace() => isTracing = false;

		public JobHandle WarmUp(JobHandle dependency = default) => default;
	}
}

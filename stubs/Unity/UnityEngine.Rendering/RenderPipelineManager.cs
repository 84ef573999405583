// Stand-in for the engine's RenderPipelineManager: the player raises the render callbacks once a frame after LateUpdate; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
	public struct ScriptableRenderContext { }

	public static class RenderPipelineManager
	{
		public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
		public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
		public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
		public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

		/// <summary>
		/// Always null here; the engine returns the active pipeline instance while a scriptable
		/// pipeline is in use.
		/// </summary>
		public static RenderPipeline currentPipeline => null;

		static RenderPipelineManager() => PlayerHost.Render += RenderFrame;

		static void RenderFrame()
		{
			var context = new ScriptableRenderContext();
			var cameras = new List<Camera>(Camera.allCameras);
			beginContextRendering?.Invoke(context, cameras);
			foreach (Camera c in cameras)
			{
				beginCameraRendering?.Invoke(context, c);
				endCameraRendering?.Invoke(context, c);
			}
			endContextRendering?.Invoke(context, cameras);
		}
	}

	public abstract class RenderPipeline { }
}

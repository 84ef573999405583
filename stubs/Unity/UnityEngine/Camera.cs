// Stand-in for the engine's Camera: the projection and world/screen maths are real; it renders nothing.
using System;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Keeps camera settings and computes from them: projection from field of view or orthographic
	/// size unless overridden, view from the transform, and screen and viewport conversions through
	/// both.
	/// </summary>
	public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

	public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

	public class Camera : Behaviour
	{
		float? _aspect;
		Matrix4x4? _projection, _worldToCamera;

		public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
		public static Camera current => null;
		public static Camera[] allCameras => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).ToArray();
		public static int allCamerasCount => allCameras.Length;

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
		public bool allowHDR { get; set; } = true;
		public bool allowMSAA { get; set; } = true;
		public bool useOcclusionCulling { get; set; } = true;
		public DepthTextureMode depthTextureMode { get; set; }
		public RenderTexture targetTexture { get; set; }
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

		public int pixelWidth => (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
		public int pixelHeight => (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);
		/// <summary>
		/// Starts at zero whatever rect.x and rect.y are, and ScreenToViewportPoint ignores them
		/// too; Unity offsets by them.
		/// </summary>
		public Rect pixelRect => new Rect(0f, 0f, pixelWidth, pixelHeight);
		public int scaledPixelWidth => pixelWidth;
		public int scaledPixelHeight => pixelHeight;

		public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => _aspect = value; }
		public void ResetAspect() => _aspect = null;

		public Matrix4x4 projectionMatrix
		{
			get
			{
				if (_projection.HasValue) return _projection.Value;
				if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
				float h = orthographicSize, w = h * aspect;
				return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
			}
			set => _projection = value;
		}

		public void ResetProjectionMatrix() => _projection = null;

		// The view looks down -Z in camera space, as in OpenGL.
		public Matrix4x4 worldToCameraMatrix
		{
			get => _worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
			set => _worldToCamera = value;
		}

		public void ResetWorldToCameraMatrix() => _worldToCamera = null;
		public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
		/// <summary>
		/// Gives the current view-projection, where Unity gives the previous frame's.
		/// </summary>
		public Matrix4x4 previousViewProjectionMatrix => projectionMatrix * worldToCameraMatrix;

		public Vector3 WorldToViewportPoint(Vector3 p)
		{
			Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(p);
			Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
			float w = Math.Abs(clip.w) > 1e-12f ? clip.w : 1e-12f;
			return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			Vector3 v = WorldToViewportPoint(p);
			return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
		}

		public Vector3 ViewportToWorldPoint(Vector3 v)
		{
			Matrix4x4 proj = projectionMatrix;
			Vector4 clipDepth = proj * new Vector4(0f, 0f, -v.z, 1f);
			float ndcZ = Math.Abs(clipDepth.w) > 1e-12f ? clipDepth.z / clipDepth.w : 0f;
			Vector4 view = proj.inverse * new Vector4(v.x * 2f - 1f, v.y * 2f - 1f, ndcZ, 1f);
			if (Math.Abs(view.w) > 1e-12f) view /= view.w;
			return cameraToWorldMatrix.MultiplyPoint3x4(new Vector3(view.x, view.y, view.z));
		}

		public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(ScreenToViewportPoint(s));
		public Vector3 ScreenToViewportPoint(Vector3 s) => new Vector3(s.x / Math.Max(1, pixelWidth), s.y / Math.Max(1, pixelHeight), s.z);
		public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);

		public Ray ViewportPointToRay(Vector3 v)
		{
			Vector3 near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
			Vector3 far = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane + 1f));
			return new Ray(near, far - near);
		}

		public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(ScreenToViewportPoint(s));
		public Ray ScreenPointToRay(Vector2 s) => ScreenPointToRay(new Vector3(s.x, s.y, 0f));

		/// <summary>
		/// Draws nothing, unlike Unity, which renders the camera at once.
		/// </summary>
		public void Render() { }
		/// <summary>
		/// Copies only these settings and the pose; Unity copies every setting, plus the layer.
		/// </summary>
		public void CopyFrom(Camera other)
		{
			fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
			orthographic = other.orthographic; orthographicSize = other.orthographicSize; clearFlags = other.clearFlags;
			backgroundColor = other.backgroundColor; cullingMask = other.cullingMask; _aspect = other._aspect;
			transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
		}
	}
}

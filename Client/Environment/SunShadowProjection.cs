using System;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// The sun's shadow coverage: the sphere around everything the orthographic camera can show
    /// between the lowest ground and the highest, and the sun's view of it.
    /// </summary>
    public sealed class SunShadowProjection : IDisposable
    {
        readonly Vector3[] _corners = new Vector3[8];

        public Vector3 Centre { get; private set; }
        public float Radius { get; private set; }
        /// <summary>World to the sun's view of the sphere, scaled so the sphere spans -1..1.</summary>
        public Matrix4x4 WorldToShadow { get; private set; } = Matrix4x4.identity;

        public void Update(Camera cam, Quaternion sunRotation, float viewHeight, float groundY, float topY)
        {
            Transform t = cam.transform;
            Vector3 axis = t.forward;
            float halfHeight = cam.orthographicSize, halfWidth = halfHeight * cam.aspect;
            // A camera that does not look down sees no ground: the sphere keeps the view height.
            if (axis.y > -1e-4f)
            {
                Centre = t.position;
                Radius = Mathf.Max(1f, viewHeight);
            }
            else
            {
                // Each corner ray of the view meets the bottom and the top of the height band.
                int n = 0;
                Vector3 sum = Vector3.zero;
                for (int c = 0; c < 4; c++)
                {
                    Vector3 from = t.position + t.right * ((c & 1) == 0 ? -halfWidth : halfWidth)
                                              + t.up * ((c & 2) == 0 ? -halfHeight : halfHeight);
                    foreach (float y in new[] { groundY, Mathf.Max(groundY, topY) })
                    {
                        _corners[n] = from + axis * ((y - from.y) / axis.y);
                        sum += _corners[n++];
                    }
                }
                Centre = sum / n;
                float r = 0f;
                for (int i = 0; i < n; i++) r = Mathf.Max(r, (_corners[i] - Centre).magnitude);
                Radius = Mathf.Max(1f, r);
            }
            WorldToShadow = Matrix4x4.TRS(Centre, sunRotation, Vector3.one * Radius).inverse;
        }

        public void Dispose()
        {
            Radius = 0f;
        }
    }
}

using UnityEngine;
using System;

namespace Perimeter.Client.Effects.Destruction {
	public static class SolidDebris {
		const float Gravity = 11f;
		const float Step = 1f / 60f;
		const float MaxDt = 0.1f;
		const float Clearance = 0.005f;   // every resting thing sits 0.005 above what it rests on
		const float LayDownRate = 5f;     // rad/s

		// The lowest centre altitude at which all eight corners of the chunk's scaled,
		// rotated box stay on or above the ground.
		public static float Floor(in DebrisBody body, HeightAt height) {
			float deepest = float.NegativeInfinity;
			for (int c = 0; c < 8; c++) {
				var corner = new Vector3(
					((c & 1) != 0 ? body.Half.x : -body.Half.x) * body.Scale.x,
					((c & 2) != 0 ? body.Half.y : -body.Half.y) * body.Scale.y,
					((c & 4) != 0 ? body.Half.z : -body.Half.z) * body.Scale.z);
				corner = body.Rotation * corner;
				// Each corner needs the centre at least at its ground height minus its own offset,
				// and the highest such need wins.
				deepest = Mathf.Max(deepest, height(body.Position.x + corner.x, body.Position.z + corner.z) - corner.y);
			}
			return deepest;
		}

		public static void Advance(ref DebrisBody body, float dt, HeightAt height) {
			// The negated test also rejects NaN, as well as zero, negative and infinite steps.
			if (!(dt > 0) || float.IsInfinity(dt)) return;
			if (body.Settled) {
				// Once settled, turn toward the rest pose and keep the hull on the ground.
				if (body.HasRest && Quaternion.Angle(body.Rotation, body.RestRotation) * Mathf.Deg2Rad > 1e-3f) {
					// RotateTowards takes degrees; the turn is at most 5 × 0.1 = 0.5 rad, about
					// 29°, per frame.
					body.Rotation = Quaternion.RotateTowards(body.Rotation, body.RestRotation, Mathf.Min(dt, MaxDt) * LayDownRate * Mathf.Rad2Deg);
					// The floor depends on the rotation, so it is found again after turning.
					body.Position.y = Floor(in body, height) + Clearance;
				}
				return;
			}
			// Cap the frame and integrate it in fixed substeps.
			float remaining = Mathf.Min(dt, MaxDt);
			// A 0.1 s frame runs six 1/60 s substeps; the epsilon stops a float leftover from
			// adding a sliver of a step.
			while (remaining > 1e-6f) {
				float h = Mathf.Min(Step, remaining);
				remaining -= h;
				body.Velocity.y -= Gravity * h;
				body.Position += body.Velocity * h;
				// The spin is applied about the chunk's own axes.
				body.Rotation = (body.Rotation * Quaternion.Euler(body.Spin * (h * Mathf.Rad2Deg))).normalized;

				float floor = Floor(in body, height);
				if (body.Position.y >= floor) continue;
				body.Position.y = floor + Clearance;
				if (body.Velocity.y >= 0) continue;            // came up off it
				body.Bounces++;
				// The chunk settles on its second bounce, or earlier if it lands slower than 0.7.
				if (body.Bounces >= 2 || Mathf.Abs(body.Velocity.y) < 0.7f) {
					body.Settled = true;
					// The face the chunk comes to rest on: its thinnest axis.
					Vector3 thick = body.Half.x < body.Half.y && body.Half.x < body.Half.z ? Vector3.right
						: body.Half.z < body.Half.y ? Vector3.forward : Vector3.up;
					// Keep the heading the chunk landed with.
					Vector3 fwd = body.Rotation * Vector3.forward;
					float heading = Mathf.Atan2(fwd.x, fwd.z);
					body.RestRotation = Quaternion.AngleAxis(heading * Mathf.Rad2Deg, Vector3.up)
						* Quaternion.FromToRotation(thick, Vector3.up);
					body.HasRest = true;
					body.Velocity = Vector3.zero;
					body.Spin = Vector3.zero;
					return;
				}
				// A chunk landing at -4 rebounds at 1, and horizontal speed keeps 55%.
				body.Velocity.y *= -0.25f;
				body.Velocity.x *= 0.55f;
				body.Velocity.z *= 0.55f;
				body.Spin *= 0.35f;                            // a landing unwinds a tumble
			}
		}
	}
}

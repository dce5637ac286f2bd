using System;
using UnityEngine;

namespace CysaNo;

// Fixed-step integrator per step dt: v.y -= g*dt; pos += v*dt
// => Drop(t) = (g*dt) * (dt*n*(n+1)/2 + dt*(n+1)*(t-n*dt)).
public static class Ballistics
{
	// gravity = magnitude of the downward acceleration.
	public static double Drop(double gravity, double step, double time)
	{
		var n = (int)Math.Floor(time / step);
		var partial = time - n * step;
		// Whole steps fall g*dt*dt*n(n+1)/2; the partial step moves at step n+1's velocity.
		// Example g=10, dt=0.1, t=0.25: n=2, drop=0.1*(0.03+0.015)=0.0045.
		return gravity * (step * step * n * (n + 1) / 2.0 + step * (n + 1) * partial);
	}

	// Smallest flight time on (0,lifetime] at which the required launch speed drops to the
	// available speed: coarse scan upwards, then bisection.
	// Bad speed/lifetime/step or zero offset -> false.
	public static bool Solve(
		float x, float y, float z, float speed, float gravity, float step, float lifetime,
		out float vx, out float vy, out float vz)
	{
		vx = vy = vz = 0f;
		if (speed <= 0f || step <= 0f || lifetime <= 0f || x * x + y * y + z * z < 0.0001f)
		{
			return false;
		}

		const int scanResolution = 256;
		const int bisectionIterations = 32;
		const double timeEpsilon = 0.00001;

		// Squared required launch speed minus squared available speed; negative or zero means the
		// given speed can cover the offset in that time.
		double Required(double time) => (x * x + z * z + (y + Drop(gravity, step, time)) * (y + Drop(gravity, step, time))) / (time * time) - speed * speed;

		double lower = timeEpsilon;
		double lastRequired = timeEpsilon;
		var hasRoot = false;
		for (var index = 1; index <= scanResolution; index++)
		{
			// Scans in lifetime/256 increments; a root closer than one increment to the previous
			// sample may be passed over only if the required speed dips and rises between samples.
			lastRequired = lifetime * index / scanResolution;
			if (Required(lastRequired) <= 0.0)
			{
				hasRoot = true;
				break;
			}
			lower = lastRequired;
		}
		if (!hasRoot)
		{
			return false;
		}

		var upper = lastRequired;
		// Each pass halves the bracket, keeping Required positive at lower and non-positive at
		// upper.
		for (var step2 = 0; step2 < bisectionIterations; step2++)
		{
			var mid = (lower + upper) * 0.5;
			if (Required(mid) > 0.0)
			{
				lower = mid;
			}
			else
			{
				upper = mid;
			}
		}
		var time = (lower + upper) * 0.5;

		// Horizontal components carry no drag, so offset divided by time is exact.
		vx = (float)(x / time);
		vz = (float)(z / time);
		// Vertical launch speed adds the fixed-step drop so the projectile falls onto y at that
		// time.
		vy = (float)((y + Drop(gravity, step, time)) / time);
		return true;
	}
}

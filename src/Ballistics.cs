/*
 * Finds a launch velocity of fixed speed that reaches an offset point when gravity is applied in
 * discrete time steps; Solve searches over flight time, and Drop gives the fall that the aim must
 * rise above.
 */
using System;

namespace CysaNo
{
  public static class Ballistics
  {
    /// <summary>
    /// Velocity gains gravity × step before each move, and a partial last step moves at the next
    /// step's speed. E.g. gravity 10, step 0.02, time 0.05 gives 2 steps plus 0.01, so 10 × (0.0012
    /// + 0.0006) = 0.018.
    /// </summary>
    public static double Drop(double gravity, double step, double time) {
      int steps = (int) Math.Floor(time / step);
      double leftover = time - steps * step;
      return gravity * (step * step * steps * (steps + 1) / 2.0 + step * (steps + 1) * leftover);
    }

    public static bool Solve(
      float x,
      float y,
      float z,
      float speed,
      float gravity,
      float step,
      float lifetime,
      out float vx,
      out float vy,
      out float vz) {
      double Required(double time) {
        double height = y + Drop(gravity, step, time);
        return (x * x + z * z + height * height) / (time * time) - speed * speed;
      }
      vx = vy = vz = 0.0f;
      if (speed <= 0f || step <= 0f || lifetime <= 0f || (double) x * x + (double) y * y + (double) z * z < 1e-4f)
        return false;
      double unreachable = 9.9999999747524271E-06;
      double reachable = unreachable;
      bool found = false;
      // Takes the first sample where the given speed suffices, which is the earliest and flattest
      // arc. Bisection then keeps Required positive at unreachable and non-positive at reachable.
      for (int sample = 1; sample <= 256; ++sample) {
        reachable = (double) lifetime * sample / 256.0;
        if (Required(reachable) <= 0.0) {
          found = true;
          break;
        }
        unreachable = reachable;
      }
      if (!found)
        return false;
      for (int index = 0; index < 32; ++index) {
        double middle = (unreachable + reachable) / 2.0;
        if (Required(middle) > 0.0)
          unreachable = middle;
        else
          reachable = middle;
      }
      double flightTime = (unreachable + reachable) / 2.0;
      vx = (float) (x / flightTime);
      vz = (float) (z / flightTime);
      vy = (float) ((y + Drop(gravity, step, flightTime)) / flightTime);
      return true;
    }
  }
}

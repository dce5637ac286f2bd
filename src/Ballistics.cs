using System;

namespace CysaNo
{
  public static class Ballistics
  {
    /// <summary>
    /// Fall distance under fixed-step integration, where gravity is added to velocity before each
    /// position update. E.g. gravity 10, step 0.02, time 0.05: two full steps fall 0.012, and the
    /// leftover 0.01 at speed 0.6 adds 0.006, for 0.018.
    /// </summary>
    public static double Drop(double gravity, double step, double time) {
      int num1 = (int) Math.Floor(time / step);
      double num2 = time - (double) num1 * step;
      return gravity * (step * (double) step * (double) num1 * (double) (num1 + 1) / 2.0 + step * (double) (num1 + 1) * num2);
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
      // Speed squared needed to arrive at time t minus speed squared available. It is at or below
      // zero once the launch speed suffices.
      double Required(double time) {
        double height = (double) y + Ballistics.Drop(gravity, step, time);
        return ((double) (x * x + z * z) + height * height) / (time * time) - (double) (speed * speed);
      }
      vx = vy = vz = 0.0f;
      if ((double) speed <= 0.0 || (double) step <= 0.0 || (double) lifetime <= 0.0 || (double) x * (double) x + (double) y * (double) y + (double) z * (double) z < 9.9999997473787516E-05)
        return false;
      double num1 = 9.9999999747524271E-06;
      double num2 = num1;
      bool flag = false;
      // Find the earliest of 256 even samples of the lifetime that is reachable, then bisect back
      // toward the last unreachable sample.
      for (int num3 = 1; num3 <= 256; ++num3) {
        num2 = (double) lifetime * (double) num3 / 256.0;
        if (Required(num2) <= 0.0) {
          flag = true;
          break;
        }
        num1 = num2;
      }
      if (!flag)
        return false;
      for (int index = 0; index < 32; ++index) {
        double num3 = (num1 + num2) / 2.0;
        if (Required(num3) > 0.0)
          num1 = num3;
        else
          num2 = num3;
      }
      double num4 = (num1 + num2) / 2.0;
      vx = (float) ((double) x / num4);
      vz = (float) ((double) z / num4);
      // Vertical speed covers the height plus the discrete drop, so the arc meets the target at
      // that time.
      vy = (float) (((double) y + Ballistics.Drop(gravity, step, num4)) / num4);
      return true;
    }
  }
}

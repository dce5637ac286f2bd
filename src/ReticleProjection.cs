using System;

namespace CysaNo
{
    public static class ReticleProjection
    {
        /// <summary>A crosshair point, in units of a screen of the given size, turned into the
        /// viewport of a camera whose rect is normalised to that screen.</summary>
        public static bool TryViewport(float screenX, float screenY, float width, float height, float rectX, float rectY, float rectWidth, float rectHeight, out float x, out float y)
        {
            x = y = 0f;
            if (width <= 0f || height <= 0f || rectWidth <= 0f || rectHeight <= 0f) return false;
            // E.g. 960 of 1920 with a full-screen rect gives 0.5.
            x = (screenX / width - rectX) / rectWidth;
            y = (screenY / height - rectY) / rectHeight;
            return float.IsFinite(x) && float.IsFinite(y);
        }
    }
}

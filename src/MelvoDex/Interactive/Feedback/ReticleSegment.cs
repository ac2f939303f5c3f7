/*
 * Describes one crosshair piece that the reticle builders fill into a pooled array and
 * CombatReticleHud copies onto a pooled image.
 */
namespace MelvoDex.Interactive.Feedback
{
    /// <summary>
    /// One positioned, sized and rotated piece of the crosshair.
    /// </summary>
    internal readonly struct ReticleSegment
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Width;
        internal readonly float Height;
        internal readonly float RotationDegrees;
        /// <summary>
        /// Multiplied by the layer alpha in ApplySegment, so 1 keeps the layer's full alpha.
        /// </summary>
        internal readonly float Opacity;

        internal ReticleSegment(float x, float y, float width, float height, float rotationDegrees = 0f, float opacity = 1f)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            RotationDegrees = rotationDegrees;
            Opacity = opacity;
        }
    }
}

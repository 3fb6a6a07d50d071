/*
 * Builds one head box from the idle bounds of the top and bottom head parts, keeping its centre
 * and vertical height, and turns that height into a uniform scale against a reference height.
 * Every bad input throws InvalidDataException instead of yielding a partial fit.
 */
namespace HeadmanPortrait
{
    using System;
    using System.IO;

    internal sealed class HeadFit
    {
        // World-space centre and vertical height of the native colour head.
        internal float[] Center;
        internal float Height;

        /// <summary>
        /// Example: Height 0.6, referenceHeight 0.3 and multiplier 1.2 give 0.6 / 0.3 * 1.2 = 2.4.
        /// The multiplier must lie within 0.25..3 and the reference height at least 0.001.
        /// </summary>
        internal float UniformScale(float referenceHeight, float multiplier)
        {
            if (!HeadValidation.Finite(referenceHeight) || referenceHeight < 0.001f
                || !HeadValidation.Finite(multiplier) || multiplier < 0.25f || multiplier > 3f)
            {
                throw new InvalidDataException("Invalid uniform head calibration.");
            }
            return Height / referenceHeight * multiplier;
        }
    }

    internal static class HeadCalibration
    {
        // Derive the native attachment from the real colour/jaw/gum bounds at
        // idle, covering all three axes.
        internal static HeadFit FromIdle(
            float[] topCenter, float[] topExtent, float[] topPosition,
            float[] bottomCenter, float[] bottomExtent, float[] bottomPosition,
            float nativeScale)
        {
            // All six arrays must hold exactly three finite values.
            float[][] boundsArrays = {
                topCenter, topExtent, topPosition,
                bottomCenter, bottomExtent, bottomPosition
            };
            foreach (float[] values in boundsArrays)
            {
                if (values == null || values.Length != 3) { throw new InvalidDataException("Invalid stock bounds."); }
                foreach (float value in values) { if (!HeadValidation.Finite(value)) { throw new InvalidDataException("Invalid stock coordinate."); } }
            }
            if (!HeadValidation.Finite(nativeScale) || nativeScale <= 0f || nativeScale > 10f) { throw new InvalidDataException("Invalid stock scale."); }
            HeadFit fit = new HeadFit { Center = new float[3] };
            // Per axis each part spans centre + position ± extent, and the union is scaled.
            // Example: top 0 + 1 ± 0.2 spans 0.8..1.2 and bottom 0 + 0.7 ± 0.15 spans 0.55..0.85;
            // the union 0.55..1.2 times scale 2 gives 1.1..2.4, centre 1.75, and height 1.3 on
            // axis 1.
            for (int axis = 0; axis < 3; axis++)
            {
                // A zero or negative extent on any axis rejects the whole fit.
                if (topExtent[axis] <= 0f || bottomExtent[axis] <= 0f) { throw new InvalidDataException("Empty stock bounds."); }
                float min = Math.Min(topCenter[axis] + topPosition[axis] - topExtent[axis],
                    bottomCenter[axis] + bottomPosition[axis] - bottomExtent[axis]) * nativeScale;
                float max = Math.Max(topCenter[axis] + topPosition[axis] + topExtent[axis],
                    bottomCenter[axis] + bottomPosition[axis] + bottomExtent[axis]) * nativeScale;
                fit.Center[axis] = (min + max) * 0.5f;
                if (axis == 1) { fit.Height = max - min; }
            }
            // The scaled height must fall within 0.05..10.
            if (fit.Height < 0.05f || fit.Height > 10f) { throw new InvalidDataException("Unexpected stock head size."); }
            return fit;
        }
    }
}

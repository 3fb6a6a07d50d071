/*
 * Checks a deserialized orbit layout before use and throws InvalidDataException, with a message
 * prefixed "Orbit layout:", at the first rule broken. Validate checks the schema, the center
 * offset, the head reference vectors and the speed and bob ranges, then each prop's id, offset,
 * rotation and scale. Require and Numbers do the individual checks, and ModelIndex maps the three
 * accessory ids to model indices 0–2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace VALBERA.Pinozen
{
internal static class OrbitLayoutValidation
{
    /// <summary>
    /// Any id other than the three listed throws; for example, "monkey" gives 1.
    /// </summary>
    internal static int ModelIndex(string id)
    {
        if (id == "psp")
            return 0;
        if (id == "monkey")
            return 1;
        if (id == "tung")
            return 2;
        throw new InvalidDataException("Unknown orbit accessory id: " + id);
    }

    private static void Require(bool value, string name)
    {
        if (!value)
            throw new InvalidDataException("Orbit layout: " + name);
    }

    /// <summary>
    /// A null array or a wrong length fails before the loop, and then every element must be finite
    /// and lie within ±limit.
    /// </summary>
    private static void Numbers(float[] values, int count, float limit, string name)
    {
        Require(values != null && values.Length == count, "invalid " + name + " dimensions");
        foreach (float number in values)
        {
            Require(PspValidation.Finite(number) && Math.Abs(number) <= limit, "invalid " + name);
        }
    }

    internal static void Validate(OrbitLayoutData data)
    {
        Require(data != null && data.schema == 1, "unsupported schema");
        Numbers(data.centerOffset, 3, 20.0f, "center offset");
        Numbers(data.canonicalForwardInHead, 3, 100.0f, "reference forward");
        Numbers(data.canonicalUpInHead, 3, 100.0f, "reference up");
        double forwardLength = 0.0;
        double upLength = 0.0;
        double dot = 0.0;
        for (int axis = 0; axis < 3; axis++)
        {
            forwardLength += data.canonicalForwardInHead[axis] * data.canonicalForwardInHead[axis];
            upLength += data.canonicalUpInHead[axis] * data.canonicalUpInHead[axis];
            dot += data.canonicalForwardInHead[axis] * data.canonicalUpInHead[axis];
        }
        // Both vectors must be non-zero and nearly perpendicular, meaning the angle's cosine is
        // below 0.01; for example, forward (0,0,1) and up (0,1,0) give a dot of 0 and pass.
        Require(forwardLength > 0.00000001 && upLength > 0.00000001
                && Math.Abs(dot) < 0.01 * Math.Sqrt(forwardLength * upLength), "invalid reference frame");
        Require(PspValidation.Finite(data.degreesPerSecond) && Math.Abs(data.degreesPerSecond) <= 360.0f, "invalid orbit speed");
        Require(PspValidation.Finite(data.bobAmplitude) && data.bobAmplitude >= 0.0f && data.bobAmplitude <= 1.0f, "invalid bob amplitude");
        Require(data.props != null && data.props.Length == OrbitGeometry.PropCount, "expected exactly three props");
        HashSet<string> ids = new HashSet<string>();
        foreach (OrbitPropLayout prop in data.props)
        {
            Require(prop != null, "missing prop");
            // Called only so an unknown id throws; the returned index is not used.
            ModelIndex(prop.id);
            // HashSet.Add returns false for an id already seen, so each id can appear at most
            // once.
            Require(ids.Add(prop.id), "duplicate prop id");
            Numbers(prop.offset, 3, 20.0f, "prop offset");
            // The 1.01 bound leaves room for rounding; the squared-length check below enforces
            // unit length, so (0,0,0,1) passes.
            Numbers(prop.rotation, 4, 1.01f, "prop rotation");
            Numbers(prop.scale, 3, 100.0f, "prop scale");
            double lengthSquared = 0.0;
            foreach (float value in prop.rotation)
            {
                lengthSquared += value * value;
            }
            Require(Math.Abs(lengthSquared - 1.0) < 0.01, "rotation must be a unit quaternion");
            foreach (float value in prop.scale)
            {
                // Zero or negative scale components are rejected.
                Require(value > 0.00001, "prop scale must be positive; mirrored geometry must be baked by exporter");
            }
        }
    }
}

}

/*
 * Holds the numeric rules and formulas for the orbit accessories, plus the JSON layout types they
 * are read into. ValidateModel and TriangleDot check accessory meshes, and ValidateSettings bounds
 * the user multipliers. Angle, CalibratedScale and Bob give the spin angle, world scale and
 * vertical bob that PinozenOrbitVisual uses each frame.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace VALBERA.Pinozen
{
    internal static class OrbitGeometry
    {
        internal const int PropCount = 3;
        internal const float ReferenceObjectScale = 0.8f;

        /// <summary>
        /// Runs the general model checks first. It then requires every triangle to face along its
        /// normals, at most 15000 triangles over all meshes, and bounds centered per axis, where
        /// |max + min| may be at most 1e-5 or size * 1e-4, whichever is larger.
        /// </summary>
        internal static void ValidateModel(PspModelData data) { PspValidation.Model(data);
        int total = 0;
        foreach (PspMeshData mesh in data.meshes)
        {
            total += mesh.triangles.Length / 3;
            for (int i = 0; i < mesh.triangles.Length; i += 3) if (TriangleDot(mesh, i) <= 0) throw new InvalidDataException("Orbit model has inward or degenerate triangles.");
        }
        if (total > 15000) throw new InvalidDataException("Orbit accessory exceeds 15000 triangles.");
        for (int a = 0; a < 3; a++) if (Math.Abs(data.bounds.max[a] + data.bounds.min[a]) > Math.Max(1e-5, (data.bounds.max[a]-data.bounds.min[a])*1e-4)) throw new InvalidDataException("Orbit payload geometry must be centered by the scene exporter.");
        }

        /// <summary>
        /// Returns the winding normal (b - a) x (c - a) dotted with the sum of the three vertex
        /// normals. A positive value means the winding agrees with the normals, and zero means a
        /// collapsed triangle.
        /// </summary>
        internal static double TriangleDot(PspMeshData mesh, int offset)
        {
            int a = mesh.triangles[offset] * 3, b = mesh.triangles[offset + 1] * 3, c = mesh.triangles[offset + 2] * 3;
            float[] v = mesh.vertices, n = mesh.normals;
            double abx = v[b] - v[a], aby = v[b + 1] - v[a + 1], abz = v[b + 2] - v[a + 2];
            double acx = v[c] - v[a], acy = v[c + 1] - v[a + 1], acz = v[c + 2] - v[a + 2];
            return (aby * acz - abz * acy) * (n[a] + n[b] + n[c]) + (abz * acx - abx * acz) * (n[a + 1] + n[b + 1] + n[c + 1]) + (abx * acy - aby * acx) * (n[a + 2] + n[b + 2] + n[c + 2]);
        }

        internal static void ValidateSettings(float radius, float size, float speed, float height)
        {
            foreach (float value in new[] { radius, size, speed, height }) if (!PspValidation.Finite(value)) throw new InvalidDataException("Orbit settings must be finite.");
            // Radius and size multipliers must lie in [0.25, 4]; speed and height may be negative,
            // but at most 4 and 2 in magnitude.
            if (radius < .25f || radius > 4 || size < .25f || size > 4 || Math.Abs(speed) > 4 || Math.Abs(height) > 2) throw new InvalidDataException("Orbit settings outside supported range.");
        }

        internal static double Angle(double seconds, float speedDegrees)
        {
            // The remainder keeps its sign, so results lie in (-360, 360); 10 seconds at 45
            // degrees per second gives 450 % 360 = 90.
            return (seconds * speedDegrees) % 360.0;
        }

        internal static float CalibratedScale(float ratio, float sx, float sy, float sz)
        {
            // Sums the absolute head scale over the three axes; a head with lossy scale (0.8, 0.8,
            // 0.8) sums to 2.4 and yields exactly ratio, and a mirrored axis counts the same as an
            // unmirrored one.
            float world = ratio * (Math.Abs(sx) + Math.Abs(sy) + Math.Abs(sz)) / 2.4f;
            if (!PspValidation.Finite(world) || world < 1e-5f || world > 100000f) throw new InvalidDataException("Invalid world scale for orbit accessories.");
            return world;
        }

        internal static float Bob(double angleDegrees, float amplitude, int index)
        {
            // The phases space the props a third of a cycle apart by index.
            double phase = index * 2.0 * Math.PI / PropCount;
            // angleDegrees * PI / 90 is twice the angle in radians, so each prop bobs twice per
            // revolution. Subtracting sin(phase) makes every prop's bob zero at angle 0.
            return (float)(amplitude * (Math.Sin(angleDegrees * Math.PI / 90.0 + phase) - Math.Sin(phase)));
        }
    }

    /// <summary>
    /// Describes one prop's layout entry: offset and scale are read as 3 values each, and rotation
    /// as a 4-value quaternion that is normalized when used.
    /// </summary>
    [Serializable]
    public sealed class OrbitPropLayout
    {
        public string id;
        public float[] offset;
        public float[] rotation;
        public float[] scale;
    }

    /// <summary>
    /// canonicalForwardInHead and canonicalUpInHead are head-local directions. centerOffset is
    /// added to the body's bounds center after heading and scale are applied.
    /// </summary>
    [Serializable]
    public sealed class OrbitLayoutData
    {
        public int schema;
        public float[] centerOffset;
        public float[] canonicalForwardInHead;
        public float[] canonicalUpInHead;
        public float degreesPerSecond;
        public float bobAmplitude;
        public OrbitPropLayout[] props;
    }
}

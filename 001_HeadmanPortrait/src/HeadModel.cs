/*
 * Serializable classes describing a head model with one mesh, a jaw rig, two eye meshes, sparse
 * blend shapes and optional tongue physics, plus Validate, which rejects any model breaking the
 * schema 3 rules. Validate checks the reference bounds first because later checks measure against
 * them, then the main mesh through Surface, whose vertex count sizes the jaw weights and every
 * blend shape. Each failure throws InvalidDataException with a "Head: " message, so a model is
 * either accepted whole or not at all.
 */
namespace HeadmanPortrait
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.CompilerServices;
    using BepInEx;
    using Newtonsoft.Json;
    using UnityEngine;
    using UnityEngine.Rendering;
    using Object = UnityEngine.Object;

    [System.Serializable]
    public sealed class MeshBoundsData
    {
        public float[] min;
        public float[] max;
    }

    [System.Serializable]
    public sealed class HeadMeshData
    {
        public string name;
        public int material;
        public float[] vertices;
        public float[] normals;
        public float[] uv;
        public int[] triangles;
        /// <summary>
        /// When present, one material index per triangle in 0..2; eye meshes must leave it null.
        /// </summary>
        public int[] triangleMaterials;
    }

    [System.Serializable]
    public sealed class JawRigData
    {
        // One physiology weight per canonical vertex, 0..1.
        public float[] weights;
        // Surface point on the live hinge axis, in canonical bounds coordinates.
        public float[] pivot;
        // Opening rotation direction in canonical bounds coordinates.
        public float[] axis;
        // Runtime targets an angle up to this value at full bite; idle starts flat.
        public float maxOpenAngle;
    }

    [System.Serializable]
    public sealed class EyeMeshData
    {
        public string name;
        // Isotropic pivot on the cartoon's native rotation centre.
        public float[] pivot;
        // Canonical colour/uv mesh containing only this eye's sockets, pupils.
        public HeadMeshData mesh;
    }

    [System.Serializable]
    public sealed class FacialBlendShapeData
    {
        // BlinkLeft, BlinkRight, Alert, TongueOut, or one of the tongue flex shapes.
        public string name;
        // Sparse, length = vertices * 3.
        public float[] deltaVertices;
        public float[] deltaNormals;
    }

    [System.Serializable]
    public sealed class TonguePhysicsData
    {
        // Rest and full-out distal centreline tip.
        public float[] restTip;
        public float[] extendedTip;
        // Absolute vertex displacement at the calibrated stock extension.
        // The opening setting scales this within the safe visible stock region.
        public float maxOffset;
    }

    [System.Serializable]
    public sealed class HeadModelData
    {
        // 3 = animated head with one colour/normals/UV mesh plus native jaw and
        // eye bindings. Sparse canonical blend shapes add authored facial
        // alert/blink carriers, the tongue extension shape and tongue flex shapes.
        public int schema;
        public MeshBoundsData referenceBounds;
        public HeadMeshData mesh;
        public JawRigData jaw;
        public EyeMeshData[] eyes;
        public FacialBlendShapeData[] blendShapes;
        public TonguePhysicsData tonguePhysics;
    }

    internal static class HeadValidation
    {
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static void Require(bool ok, string message) { if (!ok) { throw new InvalidDataException("Head: " + message); } }
        /// <summary>
        /// A null or wrongly sized array fails before its elements are checked for NaN or infinity.
        /// </summary>
        private static void Numbers(float[] a, int size) { Require(a != null && a.Length == size, "invalid array length."); foreach (float value in a) { Require(Finite(value), "non-finite coordinate."); } }

        internal static void Validate(HeadModelData data)
        {
            Require(data != null && data.schema == 3, "unsupported mesh schema.");
            Require(data.referenceBounds != null, "missing calibration.");
            Numbers(data.referenceBounds.min, 3); Numbers(data.referenceBounds.max, 3);
            // Each axis of the reference box must span more than 0.0001 and less than 100.
            for (int i = 0; i < 3; i++) { float d = data.referenceBounds.max[i] - data.referenceBounds.min[i]; Require(d > 0.0001f && d < 100f, "invalid reference bounds."); }
            // The main mesh is capped at 60000 vertices; count below is exact because Surface
            // already required a multiple of three.
            Surface(data.mesh, data.referenceBounds, 60000);
            int count = data.mesh.vertices.Length / 3;
            JawRigData jaw = data.jaw;
            Require(jaw != null, "animated jaw data missing.");
            Numbers(jaw.weights, count); Numbers(jaw.pivot, 3); Numbers(jaw.axis, 3);
            bool moving = false, fixedVertex = false;
            double length = 0.0;
            // A weight of exactly 0.01 counts as neither moving nor fixed.
            foreach (float value in jaw.weights) { Require(value >= 0f && value <= 1f, "jaw weight outside 0..1."); moving |= value > 0.01f; fixedVertex |= value < 0.01f; }
            Require(moving && fixedVertex, "jaw must contain moving and fixed vertices.");
            for (int i = 0; i < 3; i++) { length += (double)jaw.axis[i] * jaw.axis[i]; Require(jaw.pivot[i] >= data.referenceBounds.min[i] && jaw.pivot[i] <= data.referenceBounds.max[i], "jaw pivot outside head bounds."); }
            // The squared length is tested, so 0.99..1.01 allows a length of about 0.995..1.005.
            Require(length > 0.99 && length < 1.01, "jaw axis is not unit length.");
            Require(Finite(jaw.maxOpenAngle) && jaw.maxOpenAngle >= 1f && jaw.maxOpenAngle <= 65f, "invalid maximum jaw angle.");
            Require(data.eyes != null && data.eyes.Length == 2, "exactly two animated eyes are required.");
            HashSet<string> eyeNames = new HashSet<string>(StringComparer.Ordinal);
            // Eye names must be non-empty, at most 32 characters and unique by ordinal comparison;
            // pivots lie inside the reference box, and meshes hold at most 4000 vertices.
            foreach (EyeMeshData eye in data.eyes) { Require(eye != null && !string.IsNullOrEmpty(eye.name) && eye.name.Length <= 32 && eyeNames.Add(eye.name), "invalid or duplicate eye name."); Numbers(eye.pivot, 3); for (int i = 0; i < 3; i++)Require(eye.pivot[i] >= data.referenceBounds.min[i] && eye.pivot[i] <= data.referenceBounds.max[i], "eye pivot outside head bounds."); Surface(eye.mesh, data.referenceBounds, 4000); Require(eye.mesh.triangleMaterials == null, "eyes use their separate eye material."); }
            // Three is the required BlinkLeft, BlinkRight and Alert; four can add TongueOut; ten
            // fits those four plus the tongue flex set that tonguePhysics requires below.
            Require(data.blendShapes != null && (data.blendShapes.Length == 3 || data.blendShapes.Length == 4 || data.blendShapes.Length == 10), "Invalid expression/physics shape count.");
            HashSet<string> shapeNames = new HashSet<string>(StringComparer.Ordinal);
            // The vertical extent is the yardstick for the tongue limits and the shape deformation
            // budgets.
            float span = data.referenceBounds.max[1] - data.referenceBounds.min[1];
            if (data.tonguePhysics != null)
            {
                Numbers(data.tonguePhysics.restTip, 3); Numbers(data.tonguePhysics.extendedTip, 3);
                // The offset must be positive and at most 12 percent of span: a span of 2 allows
                // 0.24.
                Require(Finite(data.tonguePhysics.maxOffset) && data.tonguePhysics.maxOffset > 0f && data.tonguePhysics.maxOffset <= span * 0.12f, "Unsafe tongue physics radius.");
                for (int i = 0; i < 3; i++)
                {
                    Require(data.tonguePhysics.restTip[i] >= data.referenceBounds.min[i] - span * 0.8f && data.tonguePhysics.restTip[i] <= data.referenceBounds.max[i] + span * 0.8f, "Invalid rest tongue tip.");
                    Require(Math.Abs(data.tonguePhysics.extendedTip[i] - data.tonguePhysics.restTip[i]) <= span * 0.75f, "Invalid extended tongue tip.");
                }
            }
            foreach (FacialBlendShapeData shape in data.blendShapes)
            {
                // A flex shape's index in ShapeNames encodes its axis and direction: index / 2
                // picks the component and even indices move positive, odd negative. Index 3 must
                // move only y, never upward.
                int flexAxis = shape == null ? -1 : Array.IndexOf(TonguePhysicsMath.ShapeNames, shape.name);
                Require(shape != null
                    && (shape.name == "BlinkLeft" || shape.name == "BlinkRight" || shape.name == "Alert" || shape.name == "TongueOut" || flexAxis >= 0)
                    && shapeNames.Add(shape.name), "invalid or duplicate facial shape.");
                if (flexAxis >= 0) { Require(data.tonguePhysics != null, "Tongue flex requires physics calibration."); }
                Numbers(shape.deltaVertices, count * 3);
                if (shape.deltaNormals != null) { Numbers(shape.deltaNormals, count * 3); }
                bool moves = false;
                for (int i = 0; i < shape.deltaVertices.Length; i++)
                {
                    // TongueOut may move a component up to 75 percent of span, other shapes 35
                    // percent.
                    float budget = shape.name == "TongueOut" ? 0.75f : 0.35f;
                    Require(Math.Abs(shape.deltaVertices[i]) <= span * budget, "facial shape deformation too large.");
                    if (flexAxis >= 0)
                    {
                        Require(Math.Abs(shape.deltaVertices[i]) <= data.tonguePhysics.maxOffset + 0.000001f, "Tongue flex exceeds calibrated radius.");
                        if (i % 3 != flexAxis / 2) { Require(Math.Abs(shape.deltaVertices[i]) < 0.000001f, "Tongue flex must follow its canonical axis."); }
                        else { Require(shape.deltaVertices[i] * (flexAxis % 2 == 0 ? 1f : -1f) >= -0.000001f, "Tongue flex direction is reversed."); }
                        // Any moved flex vertex must ride almost entirely on the jaw (weight at
                        // least 0.999); TongueOut below asks for 0.95.
                        if (Math.Abs(shape.deltaVertices[i]) > 0.000001f) { Require(data.jaw.weights[i / 3] >= 0.999f, "Tongue physics must be fully attached to the jaw."); }
                    }
                    moves |= Math.Abs(shape.deltaVertices[i]) > 0.000001f;
                    if (shape.name == "TongueOut" && Math.Abs(shape.deltaVertices[i]) > 0.000001f) Require(data.jaw.weights[i / 3] >= 0.95f, "tongue extension must remain attached to the jaw.");
                    if (shape.deltaNormals != null) Require(Math.Abs(shape.deltaNormals[i]) <= 2.01f, "facial normal delta too large.");
                }
                // A shape with every delta within 0.000001 of zero is rejected.
                Require(moves, "facial shape is empty.");
            }
            Require(shapeNames.Contains("BlinkLeft") && shapeNames.Contains("BlinkRight") && shapeNames.Contains("Alert"), "required expression is missing.");
            if (data.tonguePhysics != null)
            {
                Require(shapeNames.Contains("TongueOut"), "Tongue physics requires extension shape.");
                foreach (string name in TonguePhysicsMath.ShapeNames) { Require(shapeNames.Contains(name), "Incomplete tongue physics shapes."); }
                // Places each flex shape at its ShapeNames index so the cross-check below can read
                // axis and sign from the position.
                FacialBlendShapeData[] ordered = new FacialBlendShapeData[6];
                foreach (FacialBlendShapeData shape in data.blendShapes)
                {
                    int order = Array.IndexOf(TonguePhysicsMath.ShapeNames, shape.name);
                    if (order >= 0) { ordered[order] = shape; }
                }
                // All flex shapes must share one per-vertex magnitude: if shape 0 moves a vertex
                // +0.01 in x, shape 1 must move it -0.01 in x, shape 2 +0.01 in y, and so on,
                // within 0.000002.
                for (int i = 0; i < count; i++)
                {
                    float distal = ordered[0].deltaVertices[i * 3];
                    for (int order = 0; order < 6; order++)
                    {
                        float sign = order % 2 == 0 ? 1f : -1f;
                        float value = ordered[order].deltaVertices[i * 3 + order / 2] * sign;
                        Require(Math.Abs(value - distal) < 0.000002f, "Tongue flex axes must use the same distal influence.");
                    }
                }
            }
        }

        /// <summary>
        /// Checks one mesh against the reference box; budget caps its vertex count.
        /// </summary>
        private static void Surface(HeadMeshData m, MeshBoundsData bounds, int budget)
        {
            Require(m != null && m.vertices != null && m.vertices.Length % 3 == 0, "invalid vertices.");
            int count = m.vertices.Length / 3;
            Require(count >= 3 && count <= budget, "vertex budget exceeded."); Numbers(m.vertices, count * 3); Numbers(m.normals, count * 3); Numbers(m.uv, count * 2);
            // At most 300000 indices, in whole triangles, each pointing to an existing vertex.
            Require(m.triangles != null && m.triangles.Length > 0 && m.triangles.Length <= 300000 && m.triangles.Length % 3 == 0, "invalid indices.");
            foreach (int index in m.triangles) Require(index >= 0 && index < count, "index outside vertices.");
            if (m.triangleMaterials != null) { Require(m.triangleMaterials.Length == m.triangles.Length / 3, "triangle material count mismatch."); foreach (int material in m.triangleMaterials)Require(material >= 0 && material <= 2, "unknown triangle material."); }
            // Each coordinate may lie at most one box span outside the reference box on its axis;
            // normals need a squared length of 0.9..1.1 and UVs must stay within 0..1.
            for (int i = 0; i < count; i++) { double normal = 0.0; for (int j = 0; j < 3; j++) { float min = bounds.min[j], max = bounds.max[j]; Require(m.vertices[i * 3 + j] > min - (max - min) && m.vertices[i * 3 + j] < max + (max - min), "vertex outside safe calibrated extent."); normal += (double)m.normals[i * 3 + j] * m.normals[i * 3 + j]; } Require(normal > 0.9 && normal < 1.1, "normal is not unit length."); Require(m.uv[i * 2] >= 0f && m.uv[i * 2] <= 1f && m.uv[i * 2 + 1] >= 0f && m.uv[i * 2 + 1] <= 1f, "UV outside baked atlas."); }
            // The winding normal (b - a) × (c - a) must point the same way as the summed vertex
            // normals; zero-area or reversed triangles give a product at or below 1e-12 and fail.
            for (int i = 0; i < m.triangles.Length; i += 3) { int a = m.triangles[i] * 3, b = m.triangles[i+1] * 3, c = m.triangles[i+2] * 3; double ax = (double)m.vertices[b] - m.vertices[a], ay = (double)m.vertices[b+1] - m.vertices[a+1], az = (double)m.vertices[b+2] - m.vertices[a+2]; double bx = (double)m.vertices[c] - m.vertices[a], by = (double)m.vertices[c+1] - m.vertices[a+1], bz = (double)m.vertices[c+2] - m.vertices[a+2]; double nx = (double)m.normals[a] + m.normals[b] + m.normals[c], ny = (double)m.normals[a+1] + m.normals[b+1] + m.normals[c+1], nz = (double)m.normals[a+2] + m.normals[b+2] + m.normals[c+2]; Require((ay * bz - az * by) * nx + (az * bx - ax * bz) * ny + (ax * by - ay * bx) * nz > 1e-12, "inward-facing or degenerate triangle."); }
        }
    }
}

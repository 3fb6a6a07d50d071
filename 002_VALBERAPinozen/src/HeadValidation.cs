/*
 * Checks a decoded head model before any of it is used, and throws InvalidDataException with a
 * "Head: " prefix at the first rule that fails. Validate goes in order: schema and calibration
 * box, then array lengths and finite values, then per-vertex ranges, and last the winding of every
 * triangle against its normals. Because of this order, each later loop can index the arrays
 * without leaving them.
 */
namespace VALBERA.Pinozen
{
    // Exact validation for externally supplied head geometry. A replacement is all-or-nothing.
    internal static class HeadValidation
    {
        private static void Require(bool ok, string message)
        {
            if (!ok) throw new System.IO.InvalidDataException("Head: " + message);
        }

        /// <summary>
        /// Requires a non-null array of exactly size elements, and each element must pass
        /// PspValidation.Finite.
        /// </summary>
        private static void Numbers(float[] a, int size)
        {
            Require(a != null && a.Length == size, "invalid array length.");
            for (int i = 0; i < size; i++) Require(PspValidation.Finite(a[i]), "non-finite coordinate.");
        }

        internal static void Validate(HeadModelData data)
        {
            Require(data != null && data.schema == 3, "unsupported schema; use the outward-facing head export from 0.5.1 or newer.");
            Require(data.referenceBounds != null, "missing calibration.");
            Numbers(data.referenceBounds.min, 3);
            Numbers(data.referenceBounds.max, 3);
            for (int i = 0; i < 3; i++)
            {
                // Each axis of the calibration box must be wider than 0.0001 and narrower than
                // 100, which also rejects a max below its min.
                float size = data.referenceBounds.max[i] - data.referenceBounds.min[i];
                Require(size > 0.0001f && size < 100f, "invalid reference bounds.");
            }
            PspMeshData mesh = data.mesh;
            Require(mesh != null && mesh.vertices != null && mesh.vertices.Length % 3 == 0, "invalid vertices.");
            // The vertex count fixes the required lengths of the other arrays: 3 floats per vertex
            // for normals and 2 for UVs.
            int count = mesh.vertices.Length / 3;
            Require(count >= 3 && count <= 60000, "vertex budget exceeded.");
            Numbers(mesh.vertices, count * 3); Numbers(mesh.normals, count * 3); Numbers(mesh.uv, count * 2);
            Require(mesh.triangles != null && mesh.triangles.Length > 0 && mesh.triangles.Length <= 300000 && mesh.triangles.Length % 3 == 0, "invalid indices.");
            // Every index must name an existing vertex, so the triangle loop below can read
            // vertices[index * 3 + 2] without leaving the array.
            foreach (var i in mesh.triangles) Require(i >= 0 && i < count, "index outside vertices.");
            for (int v = 0; v < count; v++)
            {
                double unit = 0;
                for (int a = 0; a < 3; a++)
                {
                    float min = data.referenceBounds.min[a], max = data.referenceBounds.max[a];
                    // Each coordinate must lie strictly inside the calibration box grown by its
                    // own size on both sides; with min 0 and max 2 the allowed range is (-2, 4).
                    Require(mesh.vertices[v * 3 + a] > min - (max - min) && mesh.vertices[v * 3 + a] < max + (max - min), "vertex outside safe calibrated extent.");
                    unit += (double)mesh.normals[v * 3 + a] * mesh.normals[v * 3 + a];
                }
                // The squared normal length must be within (0.9, 1.1), which is roughly unit
                // length.
                Require(unit > 0.9 && unit < 1.1, "normal is not unit length.");
                Require(mesh.uv[v * 2] >= 0 && mesh.uv[v * 2] <= 1 && mesh.uv[v * 2 + 1] >= 0 && mesh.uv[v * 2 + 1] <= 1, "UV outside baked atlas.");
            }
            for (int t = 0; t < mesh.triangles.Length; t += 3)
            {
                // a, b and c are offsets into the flat float arrays, not vertex numbers, and the
                // normals use the same offsets.
                int a = mesh.triangles[t] * 3, b = mesh.triangles[t + 1] * 3, c = mesh.triangles[t + 2] * 3;
                double ax = (double)mesh.vertices[b] - mesh.vertices[a], ay = (double)mesh.vertices[b + 1] - mesh.vertices[a + 1], az = (double)mesh.vertices[b + 2] - mesh.vertices[a + 2];
                double bx = (double)mesh.vertices[c] - mesh.vertices[a], by = (double)mesh.vertices[c + 1] - mesh.vertices[a + 1], bz = (double)mesh.vertices[c + 2] - mesh.vertices[a + 2];
                double nx = (double)mesh.normals[a] + mesh.normals[b] + mesh.normals[c], ny = (double)mesh.normals[a + 1] + mesh.normals[b + 1] + mesh.normals[c + 1], nz = (double)mesh.normals[a + 2] + mesh.normals[b + 2] + mesh.normals[c + 2];
                // This takes the cross product of the two edges leaving a and dots it with the
                // summed vertex normals. The result is positive only when the face direction given
                // by the a, b, c order agrees with the normals, and near zero for a collapsed
                // triangle.
                double dot = (ay * bz - az * by) * nx + (az * bx - ax * bz) * ny + (ax * by - ay * bx) * nz;
                Require(dot > 1e-12, "inward-facing or degenerate triangle.");
            }
        }
    }
}

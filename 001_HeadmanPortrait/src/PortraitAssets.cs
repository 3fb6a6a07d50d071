/*
 * Loads the replacement head from the plugin folder: a validated JSON model and a 2048 x 2048 PNG
 * atlas become a skinned head mesh with a two-bone jaw rig and blend shapes, separate eye meshes,
 * and face, eye, teeth and mouth materials. Load builds every Unity object into locals and
 * publishes them to the fields only at its end. Its finally block destroys whatever was not
 * published. Ready becomes true once the mesh, the face and eye materials and the eyes are
 * published. Dispose destroys the owned objects and clears them, so Ready turns false again.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace HeadmanPortrait
{
    /// <summary>
    /// MakeMesh subtracts Pivot from the eye's vertices, so placing the mesh at Pivot restores its
    /// model-space position.
    /// </summary>
    sealed class PortraitEyeAsset { internal string Name; internal Vector3 Pivot; internal Mesh Mesh; }

    sealed class PortraitAssets : IDisposable
    {
        internal Mesh Mesh;
        internal Material Material, EyeMaterial;
        /// <summary>
        /// Holds one material per head submesh: face, teeth and wet mouth when per-triangle
        /// materials exist, otherwise the face material alone.
        /// </summary>
        internal Material[] HeadMaterials;
        Material teethMaterial, mouthMaterial;
        internal PortraitEyeAsset[] Eyes;
        internal JawRigData Jaw;
        internal Bounds AnimatedBounds;
        /// <summary>
        /// Each index comes from GetBlendShapeIndex and is -1 when the model lacks that shape; the
        /// plugin tests TongueOutIndex &gt;= 0.
        /// </summary>
        internal int BlinkLeftIndex, BlinkRightIndex, AlertIndex, TongueOutIndex;
        internal TonguePhysicsData TonguePhysics;
        /// <summary>
        /// Holds six entries in TonguePhysicsMath.ShapeNames order, or null when the model has no
        /// tongue physics; any entry may be -1.
        /// </summary>
        internal int[] TongueFlexIndices;
        Texture2D texture;
        internal bool Ready { get { return Mesh != null && Material != null && EyeMaterial != null && Eyes != null; } }
        internal Vector3 ReferenceCenter;
        internal float ReferenceHeight;

        internal void Load(string folder)
        {
            // Validation runs before any Unity object is created, so a rejected model leaves
            // nothing to clean up.
            var model = ModelJson.Read<HeadModelData>(Encoding.UTF8.GetString(
                Read(folder, "headman_portrait.mesh.json")));
            HeadValidation.Validate(model);
            Texture2D tex = null; Mesh mesh = null; Material material = null;
            Material eyeMaterial = null, localTeeth = null, localMouth = null;
            var eyes = new List<PortraitEyeAsset>();
            try {
                // The 2x2 size is a placeholder that LoadImage replaces. The texture is created
                // with mipmaps and sRGB sampling, and the true flag on LoadImage drops the CPU
                // copy after upload.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                if (!tex.LoadImage(Read(folder, "HeadmanPortrait_BaseColor.png"), true) ||
                    tex.width != 2048 || tex.height != 2048)
                    throw new InvalidDataException("The face atlas must be a valid 2048 x 2048 PNG.");
                tex.name = "HeadmanPortrait BaseColor";
                tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Bilinear; tex.anisoLevel = 2;
                // Falls back from Standard to Unlit/Texture. The HasProperty guards below skip
                // properties that the fallback shader does not have.
                Shader shader = Shader.Find("Standard");
                if (shader == null || !shader.isSupported) shader = Shader.Find("Unlit/Texture");
                if (shader == null || !shader.isSupported) throw new InvalidDataException("No supported textured shader is available.");
                material = new Material(shader) { name = "HeadmanPortrait face" };
                material.SetTexture("_MainTex", tex);
                material.SetTextureScale("_MainTex", Vector2.one);
                material.SetTextureOffset("_MainTex", Vector2.zero);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.15f);
                // The eye material copies the face material, including its texture, and only
                // raises the gloss.
                eyeMaterial = new Material(material) { name = "HeadmanPortrait eyes" };
                if (eyeMaterial.HasProperty("_Glossiness")) eyeMaterial.SetFloat("_Glossiness", 0.65f);
                if (model.mesh.triangleMaterials != null) {
                    localTeeth = new Material(material) { name = "HeadmanPortrait teeth" };
                    localMouth = new Material(material) { name = "HeadmanPortrait wet mouth" };
                    if (localTeeth.HasProperty("_Glossiness")) localTeeth.SetFloat("_Glossiness", 0.45f);
                    if (localMouth.HasProperty("_Glossiness")) localMouth.SetFloat("_Glossiness", 0.50f);
                }

                // The head is built without an offset, so it stays in model space.
                mesh = MakeMesh(model.mesh, Vector3.zero, "HeadmanPortrait skinned head");
                // Bone 0 is the head and bone 1 is the jaw, and each vertex splits its weight
                // between them. A jaw weight of 0.3 gives 0.7 head and 0.3 jaw.
                var weights = new BoneWeight[model.jaw.weights.Length];
                Vector3 jawPivot = V(model.jaw.pivot);
                for (int i = 0; i < weights.Length; i++) weights[i] = new BoneWeight {
                    boneIndex0 = 0, weight0 = 1f - model.jaw.weights[i], boneIndex1 = 1, weight1 = model.jaw.weights[i]
                };
                mesh.boneWeights = weights;
                // The jaw bindpose moves the jaw pivot to the bone origin, so rotating bone 1
                // turns the jaw about its pivot.
                mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.TRS(-jawPivot, Quaternion.identity, Vector3.one) };
                // Each shape gets a single frame at full weight 100; normals are optional and
                // tangent deltas are omitted.
                foreach (var shape in model.blendShapes)
                    mesh.AddBlendShapeFrame(shape.name, 100f, Vectors(shape.deltaVertices),
                        shape.deltaNormals == null ? null : Vectors(shape.deltaNormals), null);
                Bounds animatedBounds = mesh.bounds;
                // For a rotation angle θ, 2·sin(θ/2) is the chord length per unit radius. At θ=30°
                // it is about 0.518, so a fully weighted vertex 0.2 from the pivot moves up to
                // about 0.104. All blend-shape deltas are added on top as if every shape were at
                // full weight.
                float extra = 0; float amount = 2f * Mathf.Sin(model.jaw.maxOpenAngle * Mathf.Deg2Rad * 0.5f);
                for (int i = 0; i < weights.Length; i++) {
                    Vector3 distance = At(model.mesh.vertices, i) - jawPivot;
                    float movement = distance.magnitude * model.jaw.weights[i] * amount;
                    foreach (var shape in model.blendShapes) movement += At(shape.deltaVertices, i).magnitude;
                    extra = Mathf.Max(extra, movement);
                }
                // Bounds.Expand grows the total size, so extra*2 pushes each face out by extra.
                animatedBounds.Expand(extra * 2f);

                foreach (var eye in model.eyes) {
                    Mesh eyeMesh = MakeMesh(eye.mesh, V(eye.pivot), "HeadmanPortrait " + eye.name);
                    eyes.Add(new PortraitEyeAsset { Name = eye.name, Pivot = V(eye.pivot), Mesh = eyeMesh });
                    // After this upload the eye mesh data can no longer be read from script.
                    eyeMesh.UploadMeshData(true);
                }
                BlinkLeftIndex = mesh.GetBlendShapeIndex("BlinkLeft"); BlinkRightIndex = mesh.GetBlendShapeIndex("BlinkRight");
                AlertIndex = mesh.GetBlendShapeIndex("Alert"); TongueOutIndex = mesh.GetBlendShapeIndex("TongueOut");
                TonguePhysics = model.tonguePhysics;
                TongueFlexIndices = model.tonguePhysics == null ? null : new int[6];
                if (TongueFlexIndices != null)
                    for (int i = 0; i < 6; i++) TongueFlexIndices[i] = mesh.GetBlendShapeIndex(TonguePhysicsMath.ShapeNames[i]);
                mesh.UploadMeshData(true);
                ReferenceCenter = (V(model.referenceBounds.min) + V(model.referenceBounds.max)) * 0.5f;
                ReferenceHeight = model.referenceBounds.max[1] - model.referenceBounds.min[1];
                // All objects are published together.
                Mesh = mesh; Material = material; EyeMaterial = eyeMaterial; Eyes = eyes.ToArray();
                Jaw = model.jaw; AnimatedBounds = animatedBounds; texture = tex;
                teethMaterial = localTeeth; mouthMaterial = localMouth;
                HeadMaterials = localTeeth != null ? new[] { material, localTeeth, localMouth } : new[] { material };
                // Clearing the locals and the eye list stops the finally block from destroying
                // what was just published.
                mesh = null; material = null; eyeMaterial = null;
                localTeeth = localMouth = null; tex = null; eyes.Clear();
            } finally {
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
                if (material != null) UnityEngine.Object.Destroy(material);
                if (eyeMaterial != null) UnityEngine.Object.Destroy(eyeMaterial);
                if (tex != null) UnityEngine.Object.Destroy(tex);
                if (localTeeth != null) UnityEngine.Object.Destroy(localTeeth);
                if (localMouth != null) UnityEngine.Object.Destroy(localMouth);
                foreach (var eye in eyes) if (eye.Mesh != null) UnityEngine.Object.Destroy(eye.Mesh);
            }
        }

        /// <summary>
        /// Builds a mesh from flat arrays with every vertex shifted by -offset. Per-triangle
        /// material indices sort triangles into three fixed submeshes, and an index outside 0–2
        /// throws. On any exception the half-built mesh is destroyed before the error is rethrown.
        /// </summary>
        static Mesh MakeMesh(HeadMeshData data, Vector3 offset, string name)
        {
            var mesh = new Mesh();
            try {
                mesh.name = name;
                Vector3[] vertices = Vectors(data.vertices);
                for (int i = 0; i < vertices.Length; i++) vertices[i] -= offset;
                // UVs are read as x,y pairs, and a trailing odd value is ignored.
                Vector2[] uvs = new Vector2[data.uv.Length / 2];
                for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2(data.uv[i*2], data.uv[i*2+1]);
                mesh.vertices = vertices; mesh.normals = Vectors(data.normals); mesh.uv = uvs;
                if (data.triangleMaterials == null) mesh.triangles = data.triangles;
                else {
                    var buckets = new List<int>[] { new List<int>(), new List<int>(), new List<int>() };
                    for (int f = 0; f < data.triangleMaterials.Length; f++)
                        for (int v = 0; v < 3; v++)
                            buckets[data.triangleMaterials[f]].Add(data.triangles[f * 3 + v]);
                    mesh.subMeshCount = buckets.Length;
                    for (int i = 0; i < buckets.Length; i++) mesh.SetTriangles(buckets[i].ToArray(), i);
                }
                mesh.RecalculateBounds(); mesh.RecalculateTangents();
                return mesh;
            } catch { UnityEngine.Object.Destroy(mesh); throw; }
        }
        /// <summary>
        /// The helpers read flat x,y,z float triples, and Vectors drops an incomplete trailing
        /// triple.
        /// </summary>
        static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        static Vector3 At(float[] a, int i) { return new Vector3(a[i*3], a[i*3+1], a[i*3+2]); }
        static Vector3[] Vectors(float[] a) { var v = new Vector3[a.Length/3]; for (int i=0;i<v.Length;i++) v[i]=At(a,i); return v; }
        static byte[] Read(string folder, string name) {
            var file = new FileInfo(System.IO.Path.Combine(folder, name));
            // Rejects missing or empty files and files over 24 MiB (25,165,824 bytes).
            if (!file.Exists || file.Length == 0 || file.Length > 24L * 1024L * 1024L)
                throw new InvalidDataException("Missing or oversized " + name);
            return File.ReadAllBytes(file.FullName);
        }
        public void Dispose()
        {
            if (Material != null) UnityEngine.Object.Destroy(Material);
            if (EyeMaterial != null) UnityEngine.Object.Destroy(EyeMaterial);
            if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
            if (texture != null) UnityEngine.Object.Destroy(texture);
            if (teethMaterial != null) UnityEngine.Object.Destroy(teethMaterial);
            if (mouthMaterial != null) UnityEngine.Object.Destroy(mouthMaterial);
            if (Eyes != null) foreach (var eye in Eyes) if (eye.Mesh != null) UnityEngine.Object.Destroy(eye.Mesh);
            // Nulling Eyes makes Ready false, so the plugin would reload through Load.
            Material = null; EyeMaterial = null; teethMaterial = null; mouthMaterial = null;
            HeadMaterials = null;
            Mesh = null; texture = null; Eyes = null; Jaw = null;
        }
    }
}

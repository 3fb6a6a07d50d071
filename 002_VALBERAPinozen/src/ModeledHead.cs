/*
 * Replaces one particular game head mesh with a modeled head and its texture, and keeps what is
 * needed to undo the swap. Load must succeed first: it reads and validates the mesh JSON and the
 * PNG and only then stores both, which is what Ready reports. Apply fits the model into the
 * original mesh's bounds, builds a mesh and a material, and records them in a Binding keyed by
 * renderer instance id; later calls reassign the material or report a lost swap. Prune, RestoreAll
 * and Dispose put the original mesh and material back and destroy the created objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VALBERA.Pinozen
{
    internal sealed class ModeledHead : IDisposable
    {
        private HeadModelData data;
        private Texture2D texture;
        internal bool Ready { get { return data != null && texture != null; } }

        /// <summary>
        /// If anything fails, data and texture keep their previous values, and the new texture is
        /// destroyed in finally unless it was handed over at the end of the try.
        /// </summary>
        internal void Load(string folder)
        {
            HeadModelData model = PspJson.Read<HeadModelData>(System.Text.Encoding.UTF8.GetString(Read(folder, "pinozen_head.mesh.json", 24 * 1024 * 1024)));
            HeadValidation.Validate(model);
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            try
            {
                if (!ImageConversion.LoadImage(t, Read(folder, "Pinozen_Head_BaseColor.png", 24 * 1024 * 1024), true)) throw new InvalidDataException("Head PNG could not be decoded.");
                // A PNG that decodes but has any other size is rejected.
                if (t.width != 2048 || t.height != 2048) throw new InvalidDataException("Head atlas must be 2048 x 2048.");
                t.name = "Pinozen Head BaseColor"; t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear; t.anisoLevel = 2;
                // t is cleared after the hand-over so that the finally block does not destroy the
                // stored texture.
                texture = t; t = null; data = model;
            }
            finally { if (t != null) UnityEngine.Object.Destroy(t); }
        }

        /// <summary>
        /// Throws for a missing, empty or over-max file; both callers here pass 24 MiB.
        /// </summary>
        private static byte[] Read(string folder, string name, int max)
        {
            FileInfo f = new FileInfo(Path.Combine(folder, name));
            if (!f.Exists || f.Length == 0 || f.Length > max) throw new InvalidDataException("Missing or oversized " + name);
            return File.ReadAllBytes(f.FullName);
        }

        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }

        // A swap is valid only if it can be undone. Keep both the original mesh
        // and material as references instead of globally resolving resources.
        private readonly Dictionary<int, Binding> bindings = new Dictionary<int, Binding>();

        /// <summary>
        /// Holds one swapped renderer: the objects to restore, the objects created for it, and
        /// LastMaterialId. LastMaterialId is the instance id of the material last seen on the
        /// renderer, 0 for none, and it is used to log each material change once.
        /// </summary>
        private sealed class Binding
        {
            internal Renderer Renderer;
            internal MeshFilter Filter;
            internal Mesh OriginalMesh;
            internal Mesh ReplacementMesh;
            internal Material OriginalMaterial;
            internal Material ReplacementMaterial;
            internal DamageFlashBridge DamageFlash;
            internal int LastMaterialId;
        }

        /// <summary>
        /// Returns the bounds of the game's head mesh even after a swap by using the cached
        /// original. Without a binding, the renderer's current mesh must be the one named Floater
        /// Head.
        /// </summary>
        internal Bounds OriginalBounds(Renderer renderer)
        {
            Binding b;
            if (bindings.TryGetValue(renderer.GetInstanceID(), out b) && b.OriginalMesh != null) return b.OriginalMesh.bounds;
            Mesh m = PspAssets.RendererMesh(renderer);
            if (m == null || m.name != "Floater Head") throw new InvalidDataException("Original head calibration mesh unavailable.");
            return m.bounds;
        }

        /// <summary>
        /// Returns true when the renderer carries the replacement and false when it is not a target
        /// or its swap was lost. Throws when a target has an unexpected material layout, no usable
        /// shader or a failed calibration.
        /// </summary>
        internal bool Apply(Renderer renderer, Action<string> log)
        {
            // Bindings whose renderer or filter has been destroyed are restored and dropped before
            // the lookup.
            Prune();
            Binding b;
            int id = renderer.GetInstanceID();
            if (bindings.TryGetValue(id, out b))
            {
                // If something else replaced the mesh, the binding stays but the renderer is no
                // longer reported as swapped.
                if (b.Filter == null || b.Filter.sharedMesh != b.ReplacementMesh) return false;
                Material current = renderer.sharedMaterial; int c = current == null ? 0 : current.GetInstanceID();
                if (c != b.LastMaterialId) { log("MATERIAL_CHANGED; " + Describe(current) + "; propertyBlock=" + renderer.HasPropertyBlock()); b.LastMaterialId = c; }
                // When the game puts the original material back, the replacement is reassigned;
                // any other new material is only logged and left in place.
                if (current == b.OriginalMaterial) renderer.sharedMaterial = b.ReplacementMaterial;
                return true;
            }
            // Only a MeshRenderer named mesh head, whose filter holds the Floater Head mesh, is
            // swapped, and only after Load succeeded.
            if (!Ready || renderer.name != "mesh head" || !(renderer is MeshRenderer)) return false;
            MeshFilter f = renderer.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null || f.sharedMesh.name != "Floater Head") return false;
            Material[] originalMaterials = renderer.sharedMaterials;
            if (originalMaterials.Length != 1 || originalMaterials[0] == null) throw new InvalidDataException("Unexpected head material layout.");
            Material originalMaterial = originalMaterials[0];
            Shader shader = Shader.Find("Standard"); if (shader == null || !shader.isSupported) shader = Shader.Find("Unlit/Texture");
            if (shader == null || !shader.isSupported) throw new InvalidDataException("No supported textured face shader is available.");
            Bounds oldBounds = f.sharedMesh.bounds;
            Vector3 referenceMin = V(data.referenceBounds.min), referenceMax = V(data.referenceBounds.max), referenceSize = referenceMax - referenceMin;
            // The uniform scale is the ratio of the bounding-box diagonals. For an original size
            // of (2, 2, 1) and a reference size of (1, 1, 0.5), the diagonals are 3 and 1.5, so
            // scale is 2, and each axis ratio is 2 / (1 * 2) = 1, within the 5 percent tolerance
            // below.
            float scale = oldBounds.size.magnitude / referenceSize.magnitude;
            if (!PspValidation.Finite(scale) || scale < 1e-5f || scale > 100000f) throw new InvalidDataException("Invalid head scale calibration.");
            // If any axis differs by more than 5 percent, the original's axes or proportions do
            // not match the reference and nothing is created.
            for (int i = 0; i < 3; i++) if (Mathf.Abs(oldBounds.size[i] / (referenceSize[i] * scale) - 1f) > .05f) throw new InvalidDataException("Head axes/bounds differ from the Blender reference; replacement skipped.");
            Mesh m = null; Material replacementMaterial = null;
            try
            {
                PspMeshData d = data.mesh; int n = d.vertices.Length / 3; m = new Mesh(); m.name = "Pinozen Modeled Head";
                var vertices = new Vector3[n]; var normals = new Vector3[n]; var uv = new Vector2[n]; Vector3 referenceCenter = (referenceMin + referenceMax) * 0.5f;
                // Each vertex is moved so that the reference box center lands on the original
                // bounds center, then scaled by scale. Normals and UVs are copied unchanged, which
                // holds because the scale is uniform.
                for (int i = 0; i < n; i++) { vertices[i] = oldBounds.center + (new Vector3(d.vertices[i * 3], d.vertices[i * 3 + 1], d.vertices[i * 3 + 2]) - referenceCenter) * scale; normals[i] = new Vector3(d.normals[i * 3], d.normals[i * 3 + 1], d.normals[i * 3 + 2]); uv[i] = new Vector2(d.uv[i * 2], d.uv[i * 2 + 1]); }
                // UploadMeshData(true) releases the CPU-side copy, so scripts cannot read this
                // mesh's data back afterwards.
                m.vertices = vertices; m.normals = normals; m.uv = uv; m.triangles = d.triangles; m.RecalculateBounds(); m.RecalculateTangents(); m.UploadMeshData(true);
                replacementMaterial = new Material(shader); replacementMaterial.name = "Pinozen modeled face";
                replacementMaterial.SetTexture("_MainTex", texture); replacementMaterial.SetTextureScale("_MainTex", Vector2.one); replacementMaterial.SetTextureOffset("_MainTex", Vector2.zero);
                if (replacementMaterial.HasProperty("_Color")) replacementMaterial.SetColor("_Color", Color.white);
                if (replacementMaterial.HasProperty("_Metallic")) replacementMaterial.SetFloat("_Metallic", 0.0f);
                if (replacementMaterial.HasProperty("_Glossiness")) replacementMaterial.SetFloat("_Glossiness", 0.15f);
                // LastMaterialId starts as the replacement's id, so the assignment below is not
                // logged as a change on the next Apply.
                b = new Binding { Renderer = renderer, Filter = f, OriginalMesh = f.sharedMesh, ReplacementMesh = m, OriginalMaterial = originalMaterial, ReplacementMaterial = replacementMaterial, LastMaterialId = replacementMaterial.GetInstanceID() };
                b.DamageFlash = new DamageFlashBridge(originalMaterial, replacementMaterial, log);
                // The binding is recorded before the swap so that a failed assignment can be
                // undone through Restore.
                bindings.Add(id, b);
                // If either assignment throws, Restore undoes whatever part took effect and
                // destroys the new objects. The locals are cleared so that finally does not
                // destroy them a second time.
                try { f.sharedMesh = m; renderer.sharedMaterial = replacementMaterial; }
                catch { bindings.Remove(id); Restore(b); m = null; replacementMaterial = null; throw; }
                // From here on the binding owns the mesh and the material, so finally must not
                // destroy them.
                m = null; replacementMaterial = null;
                log("path=" + EnemyScopeDiscovery.Path(renderer.transform) + "; vertices=" + n + "; triangles=" + (d.triangles.Length / 3) + "; scale=" + scale + "; " + Describe(b.ReplacementMaterial) + "; previousShader=" + originalMaterial.shader.name + "; propertyBlock=" + renderer.HasPropertyBlock());
                return true;
            }
            finally
            {
                if (m != null) UnityEngine.Object.Destroy(m);
                if (replacementMaterial != null) UnityEngine.Object.Destroy(replacementMaterial);
            }
        }

        private static string Describe(Material material)
        {
            if (material == null) return "material=<null>";
            Texture t = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            return "material=" + material.name + "; shader=" + material.shader.name + "; supported=" + material.shader.isSupported + "; texture=" + (t == null ? "<null>" : t.name + " " + t.width + "x" + t.height);
        }

        /// <summary>
        /// Drops bindings whose renderer or filter has been destroyed, after restoring whatever
        /// still exists. Keys are gathered first because the dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private void Prune()
        {
            List<int> remove = null;
            foreach (var item in bindings)
                if (item.Value.Renderer == null || item.Value.Filter == null)
                {
                    if (remove == null) remove = new List<int>();
                    remove.Add(item.Key);
                }
            if (remove != null) foreach (int key in remove) { Restore(bindings[key]); bindings.Remove(key); }
        }

        /// <summary>
        /// Every step checks the current state, so Restore can run on a partly applied or already
        /// undone swap; the created mesh and material are destroyed either way.
        /// </summary>
        private static void Restore(Binding b)
        {
            // The mesh is reset only while the filter still holds the replacement.
            if (b.Filter != null && b.Filter.sharedMesh == b.ReplacementMesh) b.Filter.sharedMesh = b.OriginalMesh;
            if (b.Renderer != null)
            {
                // Never overwrite a newly supplied game material with the cached original.
                Material[] current = b.Renderer.sharedMaterials;
                if (current.Length == 1 && current[0] == b.ReplacementMaterial) b.Renderer.sharedMaterial = b.OriginalMaterial;
            }
            if (b.ReplacementMesh != null) UnityEngine.Object.Destroy(b.ReplacementMesh);
            if (b.ReplacementMaterial != null) UnityEngine.Object.Destroy(b.ReplacementMaterial);
        }

        /// <summary>
        /// Restores and then forgets every binding, so a later Apply on the same renderer builds a
        /// new swap from scratch.
        /// </summary>
        internal void RestoreAll()
        {
            foreach (Binding b in bindings.Values) Restore(b);
            bindings.Clear();
        }
        /// <summary>
        /// Calls Update on the DamageFlashBridge of each binding whose renderer still exists.
        /// </summary>
        internal void UpdateDamageFlash() { foreach (Binding b in bindings.Values) if (b.Renderer != null && b.DamageFlash != null) b.DamageFlash.Update(); }
        /// <summary>
        /// Restores every swap before destroying the texture used by the replacement materials;
        /// afterwards Ready is false.
        /// </summary>
        public void Dispose()
        {
            RestoreAll();
            data = null; if (texture != null) UnityEngine.Object.Destroy(texture); texture = null;
        }
    }
}

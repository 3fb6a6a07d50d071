/*
 * Loads and holds the three orbit accessory models together with their layout and head
 * calibration, and builds the orbiting group for one enemy. Load reads the head JSON only for its
 * validated reference bounds, then reads the layout and the models in Filenames order; any failure
 * disposes what was loaded and rethrows. Create checks the settings and the head calibration,
 * instantiates one object per layout entry under an inactive group, and hands them to a
 * PinozenOrbitVisual on the enemy, which positions them each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VALBERA.Pinozen
{
    internal sealed class OrbitAssets : IDisposable
    {
        /// <summary>
        /// The order matters: models is filled in this order, and Create picks an entry with
        /// OrbitLayoutValidation.ModelIndex(prop.id).
        /// </summary>
        internal static readonly string[] Filenames = { "pinozen_psp.mesh.json", "pinozen_monkey.mesh.json", "pinozen_tung.mesh.json" };
        private readonly List<PspAssets> models = new List<PspAssets>();
        private OrbitLayoutData layout;
        internal PspBounds ReferenceBounds;

        /// <summary>
        /// Applies the same size guard as the head loader but returns text; the limit is 24 MiB for
        /// the head and 128 KiB for the layout.
        /// </summary>
        private static string Read(string folder, string filename, long max)
        {
            FileInfo f = new FileInfo(Path.Combine(folder, filename));
            if (!f.Exists || f.Length == 0 || f.Length > max) throw new InvalidDataException("Missing or oversized " + filename);
            return File.ReadAllText(f.FullName);
        }

        internal static OrbitAssets Load(string folder)
        {
            OrbitAssets a = new OrbitAssets();
            try
            {
                HeadModelData head = PspJson.Read<HeadModelData>(Read(folder, "pinozen_head.mesh.json", 24L * 1024 * 1024));
                HeadValidation.Validate(head);
                a.ReferenceBounds = head.referenceBounds;
                a.layout = PspJson.Read<OrbitLayoutData>(Read(folder, "pinozen_orbit.layout.json", 128 * 1024));
                OrbitLayoutValidation.Validate(a.layout);
                foreach (string name in Filenames) a.models.Add(PspAssets.Load(folder, name));
                return a;
            }
            catch { a.Dispose(); throw; }
        }

        internal PinozenOrbitVisual Create(Component enemy, Renderer body, Renderer head, Bounds originalHeadBounds, float radiusMultiplier, float sizeMultiplier, float speedMultiplier, float extraHeight)
        {
            OrbitGeometry.ValidateSettings(radiusMultiplier, sizeMultiplier, speedMultiplier, extraHeight);
            Vector3 refSize = V(ReferenceBounds.max) - V(ReferenceBounds.min);
            // Uses the same diagonal ratio as the head swap, so the accessories scale with the
            // original head, and each axis must again match within 5 percent.
            float calibration = originalHeadBounds.size.magnitude / refSize.magnitude;
            if (!PspValidation.Finite(calibration) || calibration < 1e-5f || calibration > 100000f) throw new InvalidDataException("Invalid orbit head calibration scale.");
            for (int i = 0; i < 3; i++)
                if (Mathf.Abs(originalHeadBounds.size[i] / (refSize[i] * calibration) - 1f) > .05f)
                    throw new InvalidDataException("Original head axes do not match orbit calibration.");
            // The group starts inactive so that nothing shows before the visual places it; the
            // visual's LateUpdate activates it while both renderers are visible.
            GameObject group = new GameObject("Pinozen orbit trio"); group.SetActive(false); group.AddComponent<PinozenPspMarker>();
            PinozenOrbitVisual visual = null;
            // On failure the group is destroyed, and with it any props already created under it,
            // along with the visual if it was added.
            try
            {
                Transform[] props = new Transform[layout.props.Length];
                for (int i = 0; i < props.Length; i++)
                {
                    OrbitPropLayout prop = layout.props[i];
                    // Each accessory is put on the body's layer.
                    GameObject g = models[OrbitLayoutValidation.ModelIndex(prop.id)].Create(group.transform, body.gameObject.layer);
                    g.name = "Pinozen orbit " + prop.id; props[i] = g.transform;
                }
                visual = enemy.gameObject.AddComponent<PinozenOrbitVisual>();
                visual.Initialize(group, props, body, head, calibration, layout, radiusMultiplier, sizeMultiplier, speedMultiplier, extraHeight);
                return visual;
            }
            catch { if (visual != null) UnityEngine.Object.Destroy(visual); UnityEngine.Object.Destroy(group); throw; }
        }

        private static Vector3 V(float[] p) { return new Vector3(p[0], p[1], p[2]); }
        /// <summary>
        /// Only the models hold objects that need disposing; layout and bounds are plain data.
        /// </summary>
        public void Dispose()
        {
            foreach (PspAssets model in models) model.Dispose();
            models.Clear();
        }
    }
}

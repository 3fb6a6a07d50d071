/*
 * Mirrors an enemy's damage flash onto extra renderers. It reads the overlay amount and colour
 * from a source material and blends them into per-material copies. The constructor picks as source
 * the first material in the EnemyHealth's instancedMaterials list, read by reflection, that has
 * both overlay properties, and otherwise the given renderer's shared material. Add swaps each
 * renderer's suitable materials for copies and captures their resting colours. Update, called
 * repeatedly, dims the base colour and pushes the overlay into emission by the source's amount.
 * Dispose puts back originals still in place and destroys the copies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeadmanPortrait
{
    sealed class PortraitHitFlash : IDisposable
    {
        /// <summary>
        /// Null when the field is absent; the constructor then skips the reflected list and tries
        /// only the renderer's material.
        /// </summary>
        static readonly System.Reflection.FieldInfo NativeMaterials = typeof(EnemyHealth).GetField("instancedMaterials", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        static readonly int OverlayColor = Shader.PropertyToID("_ColorOverlay");
        static readonly int OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
        static readonly int BaseColor = Shader.PropertyToID("_Color");
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Colour and Emission hold the values captured before any flash, so each blend starts from
        /// them rather than from the last blended result.
        /// </summary>
        sealed class Surface { internal Material Material; internal Color Color; internal Color Emission; }
        sealed class Target { internal Renderer Renderer; internal Material[] Original; internal Material[] Replacement; }
        readonly Action<string> log;
        Material source;
        readonly List<Surface> surfaces = new List<Surface>();
        readonly List<Target> targets = new List<Target>();
        /// <summary>
        /// Keyed by the original material, so a material used in several slots or renderers gets
        /// one copy and one Surface.
        /// </summary>
        readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
        /// <summary>
        /// -1 can never equal a clamped amount, so the first Update always writes the colours.
        /// </summary>
        float lastAmount = -1f;
        Color lastColor;
        bool hitObserved, resetObserved;
        internal PortraitHitFlash(EnemyHealth health, Renderer original, Action<string> logger)
        {
            log = logger;
            if (health != null && NativeMaterials != null)
            {
                var native = NativeMaterials.GetValue(health) as System.Collections.Generic.List<Material>;
                if (native != null)
                    foreach (var material in native)
                        if (CompatibleSource(material)) { source = material; break; }
            }
            if (source == null && original != null && CompatibleSource(original.sharedMaterial)) source = original.sharedMaterial;
            if (source == null) log("Native portrait flash source unavailable; portrait appearance remains unchanged.");
        }
        static bool CompatibleSource(Material value) { return value != null && value.HasProperty(OverlayColor) && value.HasProperty(OverlayAmount); }
        internal void Add(Renderer renderer)
        {
            // Without a source nothing can be mirrored, so the renderer keeps its materials and no
            // Target is recorded.
            if (source == null || renderer == null) return;
            var original = renderer.sharedMaterials;
            var replacement = (Material[])original.Clone();
            for (int i = 0; i < original.Length; i++)
            {
                var material = original[i];
                // Slots lacking either colour property keep the original material, because the
                // blend writes both.
                if (material == null || !material.HasProperty(BaseColor) || !material.HasProperty(EmissionColor)) continue;
                if (!copies.TryGetValue(material, out var copy))
                {
                    copy = new Material(material); copy.name = material.name + " [native flash]";
                    var color = copy.GetColor(BaseColor);
                    // With emission off the resting emission is taken as black, so enabling the
                    // keyword below still emits black at amount 0.
                    var emission = copy.IsKeywordEnabled("_EMISSION") ? copy.GetColor(EmissionColor) : Color.black;
                    surfaces.Add(new Surface { Material = copy, Color = color, Emission = emission });
                    copy.EnableKeyword("_EMISSION"); copies.Add(material, copy);
                }
                replacement[i] = copy;
            }
            targets.Add(new Target { Renderer = renderer, Original = original, Replacement = replacement });
            renderer.sharedMaterials = replacement;
        }
        internal void Update()
        {
            float amount = source == null ? 0f : source.GetFloat(OverlayAmount);
            // A NaN or infinite amount counts as no flash; the clamp then keeps it in 0..1 so
            // neither blend weight goes negative.
            if (float.IsNaN(amount) || float.IsInfinity(amount)) amount = 0f;
            amount = Mathf.Clamp01(amount);
            Color overlay = source == null ? Color.black : source.GetColor(OverlayColor);
            if (float.IsNaN(overlay.r) || float.IsInfinity(overlay.r) || float.IsNaN(overlay.g) || float.IsInfinity(overlay.g) || float.IsNaN(overlay.b) || float.IsInfinity(overlay.b))
            { amount = 0f; overlay = Color.black; }
            // Skips the writes when nothing visible changed: the same amount and, unless that
            // amount is 0 (where the overlay colour has no effect), the same colour.
            if (amount == lastAmount && (amount == 0f || overlay == lastColor)) return;
            foreach (var surface in surfaces)
            {
                if (surface.Material == null) continue;
                // Multiplying a Color also scales alpha, so alpha is put back. Example: base (0.8,
                // 0.6, 0.4) at amount 0.5 becomes (0.4, 0.3, 0.2), and a red overlay adds (0.5, 0,
                // 0) to half the resting emission.
                var color = surface.Color * (1f - amount); color.a = surface.Color.a;
                var emission = surface.Emission * (1f - amount) + overlay * amount; emission.a = surface.Emission.a;
                surface.Material.SetColor(BaseColor, color); surface.Material.SetColor(EmissionColor, emission);
            }
            // Logs once, the first time an overlay above 0.05 whose red channel leads reaches at
            // least one copy.
            if (!hitObserved && amount > 0.05f && overlay.r > overlay.g && overlay.r > overlay.b && surfaces.Count > 0)
            { hitObserved = true; log("Native red damage flash observed on Ralterel skin, mouth, tongue and eyes; per-enemy materials active."); }
            if (hitObserved && !resetObserved && amount == 0f)
            { resetObserved = true; log("Native red damage flash completed on Ralterel; original portrait colors restored."); }
            lastAmount = amount; lastColor = overlay;
        }
        public void Dispose()
        {
            foreach (var target in targets)
            {
                if (target.Renderer == null) continue;
                var current = target.Renderer.sharedMaterials; bool restore = false;
                // Only slots still holding this class's copy are reset, so a material set on the
                // renderer since Add stays. Slots without a copy hold equal entries in both arrays
                // and are skipped. Both lengths bound the loop because the renderer's array may
                // have changed size.
                for (int i = 0; i < current.Length && i < target.Replacement.Length; i++)
                    if (current[i] == target.Replacement[i] && current[i] != target.Original[i]) { current[i] = target.Original[i]; restore = true; }
                if (restore) target.Renderer.sharedMaterials = current;
            }
            foreach (var surface in surfaces) if (surface.Material != null) UnityEngine.Object.Destroy(surface.Material);
            // With source null, Add does nothing, and a later Update sees amount 0 with no
            // surfaces left to write.
            surfaces.Clear(); copies.Clear(); targets.Clear(); source = null;
        }
    }
}

/*
 * Replaces the visible head of a Headman enemy with a modeled portrait head. Apply checks the
 * enemy's stock idle meshes against an expected layout and computes a fit from their bounds. It
 * then records and hides the enemy's own renderers through forceRenderingOff and parents a new
 * portrait object, driven by a PortraitFaceRig, under the animation anchor. Bindings are keyed by
 * controller instance ID, so a repeated Apply for the same controller returns true without
 * building again. Maintain must run regularly: it re-hides renderers, drives each rig and tears
 * down bindings whose controller, anchor or portrait was destroyed. Restore undoes one binding and
 * RestoreAll undoes all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HeadmanPortrait
{
    internal sealed class PortraitBindings
    {
        private const string TopPath = "Top Mesh/Offset/Top Animation/Mesh";
        private const string BottomPath = "Bot Mesh/Offset/Bot Animation/Mesh";
        /// <summary>
        /// Keyed by the controller's GetInstanceID, which also seeds the face rig's random blink
        /// timing.
        /// </summary>
        private readonly Dictionary<int, Binding> bindings = new Dictionary<int, Binding>();

        /// <summary>
        /// Returns false for states that may change later (no valid scene, assets not ready,
        /// missing owner or references), and throws InvalidDataException when the hierarchy does
        /// not match the expected layout. The offset check runs before the duplicate check, so a
        /// bad offset throws even for an already bound controller.
        /// </summary>
        internal bool Apply(EnemyHeadController controller, PortraitAssets assets, float size, float verticalOffset, Action<string> log)
        {
            if (controller == null || !controller.gameObject.scene.IsValid() || !assets.Ready) return false;
            if (!HeadValidation.Finite(verticalOffset) || Mathf.Abs(verticalOffset) > 1f) throw new InvalidDataException("Invalid vertical offset.");
            var id = controller.GetInstanceID();
            if (bindings.ContainsKey(id)) return true;
            var owner = controller.GetComponentInParent<EnemyParent>();
            if (owner == null || controller.AnimationSystem == null || controller.HairParent == null) return false;
            Transform system = controller.AnimationSystem.transform;
            // Both visual roots must resolve to the controller's own EnemyParent, since renderers
            // are collected from them and the portrait is sized from their meshes.
            if (system.GetComponentInParent<EnemyParent>() != owner || controller.HairParent.GetComponentInParent<EnemyParent>() != owner) throw new InvalidDataException("Headman visual references do not belong to this enemy.");
            var anchor = system.Find("Main Animation");
            if (anchor == null) throw new InvalidDataException("Headman animation anchor is missing.");
            var top = anchor.Find(TopPath);
            var bottom = anchor.Find(BottomPath);
            if (top == null || bottom == null) throw new InvalidDataException("Headman visual variant roots are missing.");
            var topFilter = Stock(top, "Enemy Head Top - Idle/Head Top", "Head Top_Idle optimized");
            var bottomFilter = Stock(bottom, "Enemy Head Bot - Idle/Head Bot", "Head Bot_Idle optimized");
            RequireUniform(top.localScale);
            RequireUniform(bottom.localScale);
            // Both variant roots must share one scale within 0.001, and each idle mesh's parent
            // must sit at its local origin (squared distance at most 0.00001, about 0.003 units).
            if (Mathf.Abs(top.localScale.x - bottom.localScale.x) > 0.001f ||
                topFilter.transform.parent.localPosition.sqrMagnitude > 0.00001f ||
                bottomFilter.transform.parent.localPosition.sqrMagnitude > 0.00001f) throw new InvalidDataException("Headman idle variants have unexpected calibration.");
            var ti = topFilter.sharedMesh.bounds;
            var bi = bottomFilter.sharedMesh.bounds;
            // Bounds centre, extents and local position of each idle mesh are passed as float
            // arrays along with the shared root scale; the result supplies Center, Height and
            // UniformScale used below.
            var fit = HeadCalibration.FromIdle(ToArray(ti.center), ToArray(ti.extents), ToArray(topFilter.transform.localPosition),
                ToArray(bi.center), ToArray(bi.extents), ToArray(bottomFilter.transform.localPosition),
                top.localScale.x);
            float scale = fit.UniformScale(assets.ReferenceHeight, size);
            var binding = new Binding { Controller = controller, Anchor = anchor };
            // Any failure from here removes the entry and restores whatever was already hidden or
            // created before rethrowing.
            try
            {
                Collect(binding, system, owner);
                Collect(binding, controller.HairParent, owner);
                if (binding.Hidden.Count == 0) throw new InvalidDataException("No original Headman renderers were found.");
                var portrait = new GameObject("HeadmanPortrait modeled head"); binding.Portrait = portrait;
                // The portrait stays inactive while its components are built and is only activated
                // after the first Update has run.
                portrait.layer = topFilter.gameObject.layer; portrait.SetActive(false); portrait.AddComponent<HeadmanPortraitMarker>();
                portrait.transform.SetParent(anchor, false);
                // Places the asset's ReferenceCenter on the fitted centre, raised by
                // verticalOffset. Example: fit centre y 0.5, offset 0.1, ReferenceCenter y 0.2,
                // scale 2 gives local y 0.5 + 0.1 − 0.4 = 0.2.
                portrait.transform.localPosition = new Vector3(fit.Center[0], fit.Center[1] + verticalOffset, fit.Center[2]) - assets.ReferenceCenter * scale;
                portrait.transform.localRotation = Quaternion.identity; portrait.transform.localScale = Vector3.one * scale;
                var topRenderer = topFilter.GetComponent<MeshRenderer>();
                binding.Face = new PortraitFaceRig(portrait, bottom, system, assets, topRenderer, seed: id, logger: log);
                // Added to the dictionary before Update so a throw inside Update is still cleaned
                // up by the catch below.
                bindings.Add(id, binding); Update(binding); portrait.SetActive(true);
                log("Portrait attached to Headman; anchor=" + anchor.name + "; hiddenRenderers=" + binding.Hidden.Count +
                    "; uniformScale=" + scale + "; nativeHeight=" + fit.Height + "; shader=" + assets.Material.shader.name +
                    "; native bite jaw + tracked eyes + blink/alert rig active; AI, Animator, colliders and native GameObjects preserved.");
                return true;
            }
            catch { bindings.Remove(id); Restore(binding); throw; }
        }

        private static float[] ToArray(Vector3 value)
        {
            return new[] { value.x, value.y, value.z };
        }
        private static void RequireUniform(Vector3 scale)
        {
            if (!HeadValidation.Finite(scale.x) || scale.x <= 0f || Mathf.Abs(scale.x - scale.y) > 0.001f || Mathf.Abs(scale.x - scale.z) > 0.001f)
                throw new InvalidDataException("Headman base scale is not uniform.");
        }
        /// <summary>
        /// Finds a stock idle mesh and requires the exact mesh name, a MeshRenderer, unit local
        /// scale and a rotation within 0.1 degrees of identity.
        /// </summary>
        private static MeshFilter Stock(Transform root, string path, string meshName)
        {
            var mesh = root.Find(path); var filter = mesh == null ? null : mesh.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || filter.sharedMesh.name != meshName || mesh.GetComponent<MeshRenderer>() == null ||
                (mesh.localScale - Vector3.one).sqrMagnitude > 0.00001f || Quaternion.Angle(mesh.localRotation, Quaternion.identity) > 0.1f)
                throw new InvalidDataException("Verified stock mesh is unavailable: " + meshName);
            return filter;
        }
        /// <summary>
        /// Includes inactive children, so renderers switched off now are still recorded. Skips
        /// renderers under the portrait's marker and those belonging to another EnemyParent. The
        /// original forceRenderingOff is saved for Restore.
        /// </summary>
        private static void Collect(Binding binding, Transform scope, EnemyParent owner)
        {
            foreach (var renderer in scope.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                if (renderer.GetComponentInParent<HeadmanPortraitMarker>() != null || renderer.GetComponentInParent<EnemyParent>() != owner) continue;
                binding.Hidden.Add(new Hidden { Renderer = renderer, OriginalForceOff = renderer.forceRenderingOff });
            }
        }
        /// <summary>
        /// Forces every recorded renderer off on each call, so later changes to the flag do not
        /// bring the stock head back. The face is shown only if at least one renderer would
        /// otherwise be drawn: not originally forced off, enabled, and active in hierarchy.
        /// </summary>
        private static void Update(Binding binding)
        {
            bool any = false;
            foreach (var item in binding.Hidden)
            {
                var r = item.Renderer; if (r == null) continue;
                if (!item.OriginalForceOff && r.enabled && r.gameObject.activeInHierarchy) any = true;
                r.forceRenderingOff = true;
            }
            if (binding.Face != null)
            {
                binding.Face.SetVisible(any);
                binding.Face.Update();
            }
        }
        internal void Maintain()
        {
            // Dead keys are gathered first because the dictionary cannot be modified while it is
            // enumerated.
            List<int> dead = null;
            foreach (var item in bindings)
            {
                var binding = item.Value;
                if (binding.Controller == null || binding.Anchor == null || binding.Portrait == null)
                {
                    if (dead == null) dead = new List<int>(); dead.Add(item.Key);
                }
                else Update(binding);
            }
            if (dead != null) foreach (var key in dead) { Restore(bindings[key]); bindings.Remove(key); }
        }
        /// <summary>
        /// Only renderers still forced off are reset. The portrait is deactivated before Destroy
        /// because Destroy completes at the end of the frame.
        /// </summary>
        private static void Restore(Binding binding)
        {
            if (binding.Face != null) binding.Face.Dispose();
            foreach (var item in binding.Hidden)
                if (item.Renderer != null && item.Renderer.forceRenderingOff) item.Renderer.forceRenderingOff = item.OriginalForceOff;
            if (binding.Portrait != null) { binding.Portrait.SetActive(false); UnityEngine.Object.Destroy(binding.Portrait); }
        }
        internal void RestoreAll() { foreach (var binding in bindings.Values) Restore(binding); bindings.Clear(); }

        /// <summary>
        /// Pairs a hidden renderer with the forceRenderingOff value it had before it was hidden.
        /// </summary>
        private sealed class Hidden { internal Renderer Renderer; internal bool OriginalForceOff; }
        private sealed class Binding
        {
            internal EnemyHeadController Controller; internal Transform Anchor; internal GameObject Portrait; internal PortraitFaceRig Face;
            internal readonly List<Hidden> Hidden = new List<Hidden>();
        }
    }
}

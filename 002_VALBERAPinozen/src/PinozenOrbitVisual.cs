/*
 * Places the orbit accessory group around an enemy's body every frame, facing the head's modeled
 * front and spinning the props around it. Initialize stores the objects and settings, converts the
 * layout's head-local forward into body space once, and positions everything immediately.
 * LateUpdate hides the group while body or head is hidden, removes it when either is destroyed,
 * and otherwise recomputes scale, heading and every prop transform. Remove and OnDestroy destroy
 * the group if it still exists, and OnDisable hides it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace VALBERA.Pinozen
{
    /// <summary>
    /// The high execution order runs LateUpdate after most scripts, so the group follows the body's
    /// final pose for the frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class PinozenOrbitVisual : MonoBehaviour
    {
        private GameObject root;
        private Transform[] props;
        private Renderer body;
        private Renderer head;
        private OrbitLayoutData layout;
        private float calibration, radiusMultiplier, sizeMultiplier, speedMultiplier, extraHeight;
        /// <summary>
        /// Holds Time.time at Initialize; the spin angle is measured from this moment.
        /// </summary>
        private double started;
        /// <summary>
        /// Holds the head's front direction in the body's local space; each frame it is turned back
        /// into world space with the body's current transform.
        /// </summary>
        private Vector3 forwardInBody;
        /// <summary>
        /// Holds the last valid yaw, which is kept whenever the body's forward has no horizontal
        /// part.
        /// </summary>
        private Quaternion heading = Quaternion.identity;
        internal bool IsValid { get { return root != null && body != null && head != null; } }
        internal void Initialize(GameObject owner, Transform[] items, Renderer torso, Renderer headRenderer, float ratio, OrbitLayoutData sceneLayout, float radius, float size, float speed, float height)
        {
            root = owner; props = items; body = torso; head = headRenderer; calibration = ratio; layout = sceneLayout; radiusMultiplier = radius; sizeMultiplier = size; speedMultiplier = speed; extraHeight = height;
            // The modeled front is authored in head-local space and kept relative to the body.
            Vector3 headForward = head.transform.TransformVector(V(layout.canonicalForwardInHead));
            Vector3 headUp = head.transform.TransformVector(V(layout.canonicalUpInHead));
            if (headForward.sqrMagnitude < 1e-10f || headUp.sqrMagnitude < 1e-10f) throw new InvalidDataException("Invalid calibrated orbit orientation.");
            forwardInBody = body.transform.InverseTransformVector(headForward.normalized);
            // Calling LateUpdate directly places the props before the first rendered frame.
            started = Time.time; LateUpdate();
        }
        private static Vector3 V(float[] p) { return new Vector3(p[0], p[1], p[2]); }
        private static Quaternion Q(float[] p) { return new Quaternion(p[0], p[1], p[2], p[3]).normalized; }
        private static bool Visible(Renderer r) { return r != null && r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy; }

        private void LateUpdate()
        {
            if (root == null) return;
            if (!IsValid) { Remove(); return; }
            bool show = Visible(body) && Visible(head);
            if (root.activeSelf != show) root.SetActive(show);
            if (!show) return;
            Vector3 headScale = head.transform.lossyScale;
            float live;
            // A scale outside the accepted range hides the group for this frame instead of
            // throwing out of LateUpdate.
            try { live = OrbitGeometry.CalibratedScale(calibration, headScale.x, headScale.y, headScale.z); }
            catch (InvalidDataException) { root.SetActive(false); return; }
            Vector3 facing = body.transform.TransformVector(forwardInBody);
            // Only the horizontal part of the facing counts, which gives a yaw-only heading; below
            // a squared length of 1e-8 the previous heading is kept.
            facing.y = 0; if (facing.sqrMagnitude > 1e-8f) heading = Quaternion.LookRotation(facing.normalized, Vector3.up);
            // The center offset and the extra height are in reference units; they are turned by
            // the heading and then scaled by live.
            root.transform.position = body.bounds.center + heading * ((V(layout.centerOffset) + Vector3.up * extraHeight) * live);
            root.transform.rotation = heading;
            double seconds = Time.time - started, ang = OrbitGeometry.Angle(seconds, layout.degreesPerSecond * speedMultiplier);
            Quaternion spin = Quaternion.AngleAxis((float)ang, Vector3.up);
            for (int i = 0; i < props.Length; i++)
            {
                OrbitPropLayout p = layout.props[i];
                // The radius multiplier widens the orbit on x and z only, so the layout height of
                // each prop is not scaled by it.
                Vector3 offset = V(p.offset); offset.x *= radiusMultiplier; offset.z *= radiusMultiplier; offset = spin * offset;
                // The bob is added after the spin, so it only moves the prop vertically.
                offset.y += OrbitGeometry.Bob(ang, layout.bobAmplitude, OrbitLayoutValidation.ModelIndex(p.id));
                // Props are children of root, so these local values are relative to the heading.
                // The size multiplier changes only each prop's scale, not the spacing between
                // props.
                props[i].localPosition = offset * live; props[i].localRotation = spin * Q(p.rotation); props[i].localScale = V(p.scale) * (live * sizeMultiplier);
            }
        }
        private void OnDisable() { if (root != null) root.SetActive(false); }
        /// <summary>
        /// Destroys the group and then this component; root is cleared first so that OnDestroy does
        /// not destroy the group again.
        /// </summary>
        internal void Remove() { if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); root = null; } UnityEngine.Object.Destroy(this); }
        private void OnDestroy() { if (root != null) UnityEngine.Object.Destroy(root); }
    }
}

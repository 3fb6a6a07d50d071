/*
 * Simulates tongue-tip wobble with PhysX and shows it as blend-shape flex on a skinned mesh.
 * Initialize must run first and supplies the head, jaw, renderer and asset data. Each FixedUpdate
 * moves a kinematic anchor body to the tongue-tip pose derived from the head and jaw. A dynamic
 * tip body, tied to the anchor by a spring-driven ConfigurableJoint, lags behind it under gravity
 * and a sideways flutter force. SetPoseAndApply stores the extension and visibility that
 * FixedUpdate reads, and turns the tip's offset from the anchor into six blend-shape weights. The
 * previous-pose fields let both paths detect teleports, rotation jumps and scale changes, and
 * re-seed the bodies when one occurs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace HeadmanPortrait
{
    public sealed class TonguePhysics : MonoBehaviour
    {
        /// <summary>
        /// One slot per entry in ShapeNames; SetPoseAndApply writes weights[i] to blend shape
        /// indices[i], so indices needs at least this many entries in the same order.
        /// </summary>
        readonly float[] weights = new float[TonguePhysicsMath.ShapeNames.Length];
        Transform head, jaw;
        SkinnedMeshRenderer renderer;
        TonguePhysicsData data;
        Vector3 pivot;
        int[] indices;
        Action<string> log;
        GameObject worldRoot;
        Rigidbody anchor, tip;
        ConfigurableJoint joint;
        readonly TongueFlutterState flutter = new TongueFlutterState();
        float tongue, previousScale;
        Vector3 previousTarget, previousOrigin;
        Quaternion previousRotation;
        bool requested, simulating, observed, retractionObserved, initialized, observedLeft, observedRight, flutterObserved;
        internal void Initialize(Transform headTransform, Transform jawTransform, SkinnedMeshRenderer target, PortraitAssets assets, Action<string> logger)
        {
            head = headTransform; jaw = jawTransform; renderer = target; data = assets.TonguePhysics; pivot = V(assets.Jaw.pivot);
            // Without tongue physics data the component stays inert: Pose returns false, so
            // FixedUpdate and SetPoseAndApply only suspend.
            indices = assets.TongueFlexIndices; log = logger; initialized = data != null;
        }
        static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        static bool Finite(Vector3 v) { return HeadValidation.Finite(v.x) && HeadValidation.Finite(v.y) && HeadValidation.Finite(v.z); }
        /// <summary>
        /// Rejects inactive or hidden heads and non-uniform scale. Scale is the mean lossy scale.
        /// The tip is lerped between rest and extended by the extension value, then rotated about
        /// the jaw pivot by the jaw's local rotation before being taken into world space.
        /// </summary>
        bool Pose(out Vector3 target, out float scale)
        {
            target = Vector3.zero; scale = 0f;
            if (!initialized || head == null || jaw == null || renderer == null || !head.gameObject.activeInHierarchy || !renderer.enabled) return false;
            var s = head.lossyScale; if (!TonguePhysicsMath.ScaleValid(s.x, s.y, s.z)) return false;
            scale = (s.x + s.y + s.z) / 3f;
            var local = Vector3.Lerp(V(data.restTip), V(data.extendedTip), tongue);
            target = head.TransformPoint(pivot + jaw.localRotation * (local - pivot));
            return HeadValidation.Finite(target.x) && HeadValidation.Finite(target.y) && HeadValidation.Finite(target.z);
        }
        void CreateBodies(Vector3 target, float scale)
        {
            worldRoot = new GameObject("HeadmanPortrait tongue physics");
            var currentScene = head.gameObject.scene;
            // A new GameObject lands in the active scene, so the root is moved into the head's own
            // scene.
            if (currentScene.IsValid() && currentScene.isLoaded) SceneManager.MoveGameObjectToScene(worldRoot, currentScene);
            var anchorObject = new GameObject("Tongue anchor");
            var tipObject = new GameObject("Tongue tip");
            anchorObject.transform.SetParent(worldRoot.transform, false); tipObject.transform.SetParent(worldRoot.transform, false);
            anchorObject.transform.position = target; tipObject.transform.position = target;
            // The anchor is kinematic and is only ever positioned with MovePosition. It is the
            // joint's connected body, and the tip chases it.
            anchor = anchorObject.AddComponent<Rigidbody>(); anchor.isKinematic = true; anchor.useGravity = false; anchor.detectCollisions = false;
            tip = tipObject.AddComponent<Rigidbody>(); tip.isKinematic = true; tip.mass = 0.06f; tip.useGravity = true;
            tip.detectCollisions = false; tip.constraints = RigidbodyConstraints.FreezeRotation; tip.linearDamping = TonguePhysicsMath.BodyDamping;
            tip.interpolation = RigidbodyInterpolation.None; tip.solverIterations = 8; tip.solverVelocityIterations = 4;
            joint = tipObject.AddComponent<ConfigurableJoint>(); joint.connectedBody = anchor; joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero; joint.connectedAnchor = Vector3.zero; joint.axis = Vector3.right; joint.secondaryAxis = Vector3.up;
            // Linear motion is limited to a sphere of radius maxOffset*scale, set in Configure.
            // Rotation is locked because only the tip's position is read.
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Limited;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
            joint.targetPosition = Vector3.zero; joint.targetVelocity = Vector3.zero;
            joint.projectionMode = JointProjectionMode.None; joint.enableCollision = false;
            joint.linearLimitSpring = new SoftJointLimitSpring { spring = 0f, damper = 0f };
            Configure(scale);
        }
        /// <summary>
        /// The spring per unit mass is 180/scale, so a larger head oscillates more slowly. For
        /// scale 1 and a 0.06 mass, spring is 10.8, the damper is 0.9*sqrt(10.8*0.06) ≈ 0.72 and
        /// the maximum force is 12. WindAcceleration uses the same per-mass stiffness and damping.
        /// </summary>
        void Configure(float scale)
        {
            float spring = tip.mass * TonguePhysicsMath.SpringPerMassAtUnitScale / scale;
            float damper = 0.9f * Mathf.Sqrt(spring * tip.mass);
            var drive = new JointDrive { positionSpring = spring, positionDamper = damper, maximumForce = tip.mass * 200f };
            joint.xDrive = joint.yDrive = joint.zDrive = drive;
            float limit = data.maxOffset * scale;
            joint.linearLimit = new SoftJointLimit { limit = limit, bounciness = 0f, contactDistance = 0.002f * scale };
            tip.maxLinearVelocity = Mathf.Max(2f, scale * 5f);
        }
        /// <summary>
        /// Snaps both bodies to the target with the tip kinematic and at rest. It records the
        /// current pose as the previous pose, so the next frame measures motion from here.
        /// </summary>
        void ResetAt(Vector3 target, float scale)
        {
            if (worldRoot == null) CreateBodies(target, scale);
            // Velocities are only written while the tip is dynamic.
            if (!tip.isKinematic) { tip.linearVelocity = Vector3.zero; tip.angularVelocity = Vector3.zero; }
            tip.isKinematic = true;
            anchor.position = target; tip.position = target; anchor.rotation = Quaternion.identity; tip.rotation = Quaternion.identity;
            Configure(scale); previousScale = scale; previousTarget = target; previousRotation = head.rotation; previousOrigin = head.position;
            flutter.Reset();
            simulating = false; ClearShapes();
        }
        void FixedUpdate()
        {
            // The envelope is zero for extension ≤ 0.5, so a barely opened tongue never simulates.
            if (!requested || TonguePhysicsMath.Envelope(tongue) <= 0f || !Pose(out var target, out var scale)) { Suspend(); return; }
            // This also fires on the first active frame after Suspend, because Suspend zeroes
            // previousScale. That re-seeds previousOrigin before the flutter step, so the head's
            // distance from the origin is not read as speed.
            if (worldRoot == null || TonguePhysicsMath.ResetRequired(Vector3.Distance(target, previousTarget), Quaternion.Angle(head.rotation, previousRotation), scale, previousScale)) ResetAt(target, scale);
            // Recovers from a tip that has gone non-finite or strayed beyond four times the joint
            // limit.
            if (!Finite(tip.position) || !Finite(tip.linearVelocity) || Vector3.Distance(tip.position, target) > data.maxOffset * scale * 4f) ResetAt(target, scale);
            if (!simulating) { tip.isKinematic = false; tip.WakeUp(); simulating = true; }
            Configure(scale);
            anchor.MovePosition(target);
            // The wind strength depends on how far the head moved this step. It is applied along
            // the head's right axis, so the flutter is lateral.
            float wind = flutter.Step(Vector3.Distance(head.position, previousOrigin), scale, Time.fixedDeltaTime, data.maxOffset);
            tip.AddForce(head.right * wind, ForceMode.Acceleration);
            previousOrigin = head.position; previousTarget = target; previousScale = scale; previousRotation = head.rotation;
        }
        /// <summary>
        /// Called with the tongue extension and visibility. Blend-shape output only appears once
        /// FixedUpdate has switched the tip to simulating.
        /// </summary>
        internal void SetPoseAndApply(float extension, bool visible)
        {
            tongue = extension;
            requested = visible && TonguePhysicsMath.Envelope(tongue) > 0f;
            // Logs once, after motion was first seen, when a visible tongue drops to 0.5 or below,
            // where the envelope reaches zero.
            if (observed && !retractionObserved && visible && tongue <= 0.5f)
            {
                retractionObserved = true;
                log("Tongue PhysX retraction observed: physical motion stopped and all flex cleared as the tongue retracts.");
            }
            if (!requested || !Pose(out var target, out var scale)) { Suspend(); return; }
            if (!simulating || tip == null) { ClearShapes(); return; }
            // A large pose jump re-seeds the bodies and skips output for this frame.
            if (TonguePhysicsMath.ResetRequired(Vector3.Distance(target, previousTarget), Quaternion.Angle(head.rotation, previousRotation), scale, previousScale)) { ResetAt(target, scale); return; }
            // InverseTransformVector removes head rotation and scale, and the inverse jaw rotation
            // removes the jaw's rotation. The offset is then in head units and can be compared
            // against the unscaled maxOffset.
            var local = Quaternion.Inverse(jaw.localRotation) * head.InverseTransformVector(tip.position - target);
            TonguePhysicsMath.Weights(local.x, local.y, local.z, data.maxOffset, TonguePhysicsMath.Envelope(tongue), weights);
            float largest = 0f;
            // Weights fall in 0..1 and are multiplied by 100 for Unity's blend-shape range.
            for (int i = 0; i < weights.Length; i++) { renderer.SetBlendShapeWeight(indices[i], weights[i] * 100f); largest = Mathf.Max(largest, weights[i]); }
            if (!observed && largest > 0.08f) { observed = true; log("Tongue PhysX motion observed: dynamic tip, gravity and spring joint; bounded visual flex active."); }
            // weights[0] is flex toward +x (right) and weights[1] toward −x (left). The flutter
            // log needs both to have exceeded 0.15 at some point.
            observedRight |= weights[0] > 0.15f; observedLeft |= weights[1] > 0.15f;
            if (!flutterObserved && observedRight && observedLeft) { flutterObserved = true; log("Tongue air flutter observed in both directions: real PhysX motion, speed-scaled wind and fixed mouth attachment."); }
        }
        void ClearShapes()
        {
            if (renderer == null || indices == null) return;
            for (int i = 0; i < indices.Length; i++) renderer.SetBlendShapeWeight(indices[i], 0f);
        }
        /// <summary>
        /// Stops the physics and clears the flex. Zeroing previousScale makes the next active
        /// FixedUpdate reset the bodies.
        /// </summary>
        void Suspend()
        {
            requested = false; simulating = false; ClearShapes();
            if (tip != null && !tip.isKinematic) { tip.linearVelocity = Vector3.zero; tip.angularVelocity = Vector3.zero; tip.isKinematic = true; }
            previousScale = 0f; flutter.Reset();
            previousOrigin = Vector3.zero;
        }
        void OnDisable() { Cleanup(); }
        void OnDestroy() { Cleanup(); }
        void Cleanup()
        {
            Suspend();
            // Destroy is deferred to the end of the frame, so the root is deactivated first to
            // take the bodies out of the simulation at once.
            if (worldRoot != null) { worldRoot.SetActive(false); Destroy(worldRoot); }
            worldRoot = null; anchor = null; tip = null; joint = null;
        }
    }

    /// <summary>
    /// Tracks a smoothed head speed and two oscillator phases. Step turns them into a lateral
    /// acceleration whose frequency and amplitude grow with head speed.
    /// </summary>
    internal sealed class TongueFlutterState
    {
        internal float FilteredSpeed, Phase, SecondaryPhase, ActiveTime;
        internal void Reset() { FilteredSpeed = Phase = SecondaryPhase = ActiveTime = 0f; }
        internal float Step(float originDistance, float scale, float dt, float maxOffset)
        {
            // Invalid input, or a step longer than 0.1 s, zeroes the state and returns no wind.
            if (!HeadValidation.Finite(originDistance) || originDistance < 0f || !HeadValidation.Finite(scale) || scale <= 0.001f || !HeadValidation.Finite(dt) || dt <= 0f || dt > 0.1f || !HeadValidation.Finite(maxOffset) || maxOffset <= 0f)
            { Reset(); return 0f; }
            // Head speed in head-scale units per second, capped at 6.
            float motionSpeed = Math.Min(6f, originDistance / (scale * dt));
            // Exponential smoothing with a 0.18 s time constant. At dt 0.02 each step closes about
            // 10.5% of the gap.
            FilteredSpeed += (motionSpeed - FilteredSpeed) * (1f - (float)Math.Exp(-dt / 0.18f));
            float frequency = TonguePhysicsMath.FlutterFrequency(FilteredSpeed);
            Phase = TonguePhysicsMath.AdvancePhase(Phase, frequency, dt);
            SecondaryPhase = TonguePhysicsMath.AdvancePhase(SecondaryPhase, frequency * 1.73f, dt);
            // ActiveTime ramps over 0.35 s, so the wind fades in smoothly after every Reset.
            ActiveTime = Math.Min(0.35f, ActiveTime + dt);
            return TonguePhysicsMath.WindAcceleration(Phase, SecondaryPhase, frequency, TonguePhysicsMath.FlutterAmplitude(FilteredSpeed) * maxOffset * scale, scale) * TonguePhysicsMath.Smooth01(ActiveTime / 0.35f);
        }
    }
    internal static class TonguePhysicsMath
    {
        internal const float SpringPerMassAtUnitScale = 180f;
        internal const float DampingRatio = 0.45f;
        internal const float BodyDamping = 0.15f;
        internal static readonly string[] ShapeNames = { "TongueFlexRight", "TongueFlexLeft", "TongueFlexUp", "TongueFlexDown", "TongueFlexForward", "TongueFlexBack" };
        internal static float Smooth01(float value)
        {
            if (!HeadValidation.Finite(value)) return 0f;
            float t = Math.Max(0f, Math.Min(1f, value));
            return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// Rises from 1.35 Hz at rest to 2.85 Hz at a smoothed speed of 2.4 or more.
        /// </summary>
        internal static float FlutterFrequency(float speed) { return 1.35f + (1.5f * Smooth01(speed / 2.4f)); }
        /// <summary>
        /// Amplitude as a fraction of maxOffset, from 0.42 up to 0.88.
        /// </summary>
        internal static float FlutterAmplitude(float speed) { return 0.42f + (0.46f * Smooth01(speed / 2.4f)); }
        internal static float AdvancePhase(float phase, float frequency, float dt)
        {
            if (!HeadValidation.Finite(phase) || !HeadValidation.Finite(frequency) || !HeadValidation.Finite(dt)) return 0f;
            const double tau = Math.PI * 2.0;
            // The phase is kept within [0, 2π). Negative frequency or dt advances nothing.
            return (float)((phase + Math.Max(0f, frequency) * Math.Max(0f, dt) * tau) % tau);
        }
        /// <summary>
        /// For a mass with spring k and damping c per unit mass, the displacement A·sin(φ) needs
        /// acceleration −ω²A·sin + c·ωA·cos + k·A·sin. This returns exactly that sum.
        /// </summary>
        static double HarmonicForce(float phase, double angularFrequency, double amplitude, double springPerMass, double dampingPerMass)
        {
            return amplitude * ((springPerMass - angularFrequency * angularFrequency) * Math.Sin(phase) + dampingPerMass * angularFrequency * Math.Cos(phase));
        }
        internal static float WindAcceleration(float phase, float secondaryPhase, float frequency, float amplitude, float scale)
        {
            if (!HeadValidation.Finite(phase) || !HeadValidation.Finite(secondaryPhase) || !HeadValidation.Finite(frequency) || !HeadValidation.Finite(amplitude) || !HeadValidation.Finite(scale) || frequency < 0f || amplitude < 0f || scale <= 0.001f) return 0f;
            double springPerMass = SpringPerMassAtUnitScale / scale;
            // Equals the joint damper per unit mass, 0.9·sqrt(k/m), plus the rigidbody's linear
            // damping. The forced motion then targets roughly the requested amplitude.
            double dampingPerMass = 0.9f * Math.Sqrt(springPerMass) + BodyDamping;
            double angularFrequency = 2.0 * Math.PI * Math.Min(3.5f, frequency);
            double primary = HarmonicForce(phase, angularFrequency, amplitude * 0.88, springPerMass, dampingPerMass);
            double secondary = HarmonicForce(secondaryPhase, angularFrequency * 1.73, amplitude * 0.12, springPerMass, dampingPerMass);
            // The primary carries 88% and the secondary 12% at 1.73× frequency. The sum is clamped
            // to ±80·scale.
            return (float)Math.Max(-80f * scale, Math.Min(80f * scale, primary + secondary));
        }
        /// <summary>
        /// Maps 0.5..1 through smoothstep. For example 0.75 gives t = 0.5 and a result of 0.25·2 =
        /// 0.5, while values ≤ 0.5 give 0.
        /// </summary>
        internal static float Envelope(float tongue)
        {
            if (!HeadValidation.Finite(tongue)) return 0f;
            float t = Math.Max(0f, Math.Min(1f, (tongue - 0.5f) / 0.5f));
            return t * t * (3f - 2f * t);
        }
        internal static bool ScaleValid(float x, float y, float z)
        {
            if (!HeadValidation.Finite(x) || !HeadValidation.Finite(y) || !HeadValidation.Finite(z)) return false;
            float minimum = Math.Min(x, Math.Min(y, z)), maximum = Math.Max(x, Math.Max(y, z));
            // Requires near-uniform scale: the largest axis under 1.15× the smallest, and every
            // axis within (0.001, 100).
            return minimum > 0.001f && maximum < 100f && maximum / minimum < 1.15f;
        }
        internal static bool ResetRequired(float distance, float angle, float scale, float previousScale)
        {
            // A reset is needed when the target jumps more than max(0.5, scale/2), the head turns
            // more than 75°, the scale changes by more than 15%, or the previous scale is unset.
            return !HeadValidation.Finite(distance) || !HeadValidation.Finite(angle) || !HeadValidation.Finite(scale) || !HeadValidation.Finite(previousScale) || previousScale <= 0.001f || scale <= 0.001f || distance > Math.Max(0.5f, scale * 0.5f) || angle > 75f || scale / previousScale < 0.85f || scale / previousScale > 1.15f;
        }
        /// <summary>
        /// The output is always cleared first, so invalid input leaves all weights zero.
        /// </summary>
        internal static void Weights(float x, float y, float z, float maximum, float envelope, float[] output)
        {
            Array.Clear(output, 0, output.Length);
            if (output.Length != 6 || !HeadValidation.Finite(x) || !HeadValidation.Finite(y) || !HeadValidation.Finite(z) || !HeadValidation.Finite(maximum) || maximum <= 0f || !HeadValidation.Finite(envelope) || envelope <= 0f) return;
            double length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
            // Offsets longer than maximum are shrunk to length maximum, then divided by maximum.
            // With maximum 0.02, x 0.01 and an envelope of 1, the scale is 50 and output[0] is
            // 0.5.
            float scale = (float)(Math.Min(1.0, maximum / Math.Max(length, 1e-20)) / maximum) * Math.Min(1f, envelope);
            output[0] = Math.Max(x, 0f) * scale; output[1] = Math.Max(-x, 0f) * scale;
            output[2] = Math.Max(y, 0f) * scale; output[3] = Math.Max(-y, 0f) * scale;
            output[4] = Math.Max(z, 0f) * scale; output[5] = Math.Max(-z, 0f) * scale;
        }
    }
}

/*
 * Builds and animates the portrait's face from the native Headman animation. The constructor finds
 * the native bite, closed, half-open and chase channels under the stock bottom head. It creates
 * skull and jaw bones for a SkinnedMeshRenderer and eye objects, each matched to a native
 * EnemyHeadEye. It also attaches TonguePhysics when the assets provide it and registers all
 * renderers with a hit flash. Update is called once per frame by the owning binding. It reads
 * which native channels are active and the gum rotations, then drives jaw rotation, tongue, alert
 * and blink blend shapes and eye gaze, logging each milestone once. SetVisible toggles the head
 * and eye renderers, and Dispose releases the hit flash.
 */
using System;
using System.IO;
using UnityEngine;

namespace HeadmanPortrait
{
    internal sealed class PortraitFaceRig
    {
        internal SkinnedMeshRenderer Renderer;
        private readonly Transform root;
        private readonly Transform jawBone;
        private readonly Transform bite;
        private readonly Transform gumBottom;
        private readonly Transform gumTop;
        private readonly Transform closed;
        private readonly Transform halfOpen;
        private readonly Transform chase;
        private readonly Eye[] eyes;
        private readonly PortraitAssets assets;
        private readonly System.Random random;
        private readonly Action<string> log;
        /// <summary>
        /// Smoothed jaw opening; multiplied by Jaw.maxOpenAngle for the jaw bone and compared
        /// against 0.2 and 0.05 for logging.
        /// </summary>
        private float currentJaw;
        private float currentAlert;
        /// <summary>
        /// Time.time at which the next blink starts.
        /// </summary>
        private float nextBlink;
        /// <summary>
        /// Starting at −10 puts the first frames far past the 0.212 s blink window, before any
        /// blink has begun.
        /// </summary>
        private float blinkStart = -10f;
        private bool blinkVisibleStart;
        /// <summary>
        /// These flags each let one log message fire only once per rig.
        /// </summary>
        private bool blinkObserved;
        private bool jawOpenedObserved;
        private bool jawClosedObserved;
        private bool tongueOutObserved;
        private bool tongueRetractedObserved;
        private bool chaseExpressionObserved;
        private readonly TonguePhysics tonguePhysics;
        private readonly PortraitHitFlash hitFlash;

        internal PortraitFaceRig(GameObject portrait, Transform nativeBottom, Transform system, PortraitAssets portraitAssets,
            MeshRenderer stock, int seed, Action<string> logger)
        {
            // Seeding with the controller's instance ID gives each enemy its own repeatable blink
            // sequence.
            root = portrait.transform; assets = portraitAssets; random = new System.Random(seed); log = logger;
            bite = Required(nativeBottom, "Enemy Head Bot - Bite");
            gumBottom = Required(bite, "Gum Bot/Gum Bot Anim");
            gumTop = Required(bite, "Gum Top/Gum Top Anim");
            closed = Required(nativeBottom, "Enemy Head Bot - Closed");
            halfOpen = Required(nativeBottom, "Enemy Head Bot - Half Open");
            chase = Required(nativeBottom, "Enemy Head Bot - Chase");
            var skull = Child(root, "Skull", Vector3.zero);
            // The jaw bone sits at the asset's pivot, so jaw rotation hinges there while the skull
            // stays at the portrait origin.
            jawBone = Child(root, "Jaw", V(assets.Jaw.pivot));
            Renderer = portrait.AddComponent<SkinnedMeshRenderer>();
            Renderer.sharedMesh = assets.Mesh;
            Renderer.sharedMaterials = assets.HeadMaterials;
            // Bone order matters: index 0 is the skull and index 1 the jaw, matching the indices
            // used by the mesh's bone weights.
            Renderer.bones = new[] { skull, jawBone };
            Renderer.rootBone = skull; Renderer.quality = SkinQuality.Bone2; Renderer.updateWhenOffscreen = true;
            // A fixed AnimatedBounds with updateWhenOffscreen keeps culling stable while the jaw
            // and tongue move.
            Renderer.localBounds = assets.AnimatedBounds;
            Renderer.shadowCastingMode = stock.shadowCastingMode; Renderer.receiveShadows = stock.receiveShadows;
            var native = system.GetComponentsInChildren<EnemyHeadEye>(true);
            if (native.Length < 2) throw new InvalidDataException("Native eye tracking references are missing.");
            eyes = new Eye[assets.Eyes.Length];
            for (int i = 0; i < eyes.Length; i++)
            {
                var item = assets.Eyes[i];
                var eyeTransform = Child(root, item.Name, item.Pivot); eyeTransform.gameObject.AddComponent<MeshFilter>().sharedMesh = item.Mesh;
                var eyeRenderer = eyeTransform.gameObject.AddComponent<MeshRenderer>(); eyeRenderer.sharedMaterial = assets.EyeMaterial;
                eyeRenderer.shadowCastingMode = stock.shadowCastingMode; eyeRenderer.receiveShadows = stock.receiveShadows;
                // Picks the native eye closest in local x to this eye's pivot, adding 100 when the
                // sides differ. Example: pivot x 0.1 against candidates at 0.12 (score 0.02) and
                // −0.1 (score 100.2) picks the first.
                EnemyHeadEye target = null; float best = float.MaxValue;
                foreach (var candidate in native)
                {
                    if (candidate == null || candidate.Target == null || candidate.EyeTarget == null) continue;
                    float x = candidate.transform.localPosition.x; float score = Mathf.Abs(x - item.Pivot.x);
                    if (Mathf.Sign(x) != Mathf.Sign(item.Pivot.x)) score += 100f;
                    if (score < best) { target = candidate; best = score; }
                }
                if (target == null) throw new InvalidDataException("Native eye target is missing.");
                eyes[i] = new Eye { Transform = eyeTransform, Renderer = eyeRenderer, Native = target };
            }
            // Matching is per eye, so two portrait eyes could pick the same native eye; only the
            // first two are checked for distinct targets.
            if (eyes[0].Native.Target == eyes[1].Native.Target) throw new InvalidDataException("Distinct native eye targets were not found.");
            if (assets.TonguePhysics != null)
            {
                tonguePhysics = portrait.AddComponent<TonguePhysics>();
                tonguePhysics.Initialize(root, jawBone, Renderer, assets, log);
            }
            // The first blink falls 1.5 to 3.5 seconds after creation.
            nextBlink = Time.time + 1.5f + (float)random.NextDouble() * 2f;
            log("Facial gaze linked to two distinct native eye targets.");
            var health = stock.GetComponentInParent<EnemyHealth>();
            hitFlash = new PortraitHitFlash(health, stock, log);
            // If registering or the first flash update fails, the hit flash is released before the
            // exception leaves the constructor.
            try
            {
                hitFlash.Add(Renderer);
                foreach (var item in eyes) hitFlash.Add(item.Renderer);
                hitFlash.Update();
            }
            catch { hitFlash.Dispose(); throw; }
        }
        private static Transform Required(Transform parent, string path)
        {
            var t = parent.Find(path);
            if (t == null) throw new InvalidDataException("Native facial animation channel missing: " + path);
            return t;
        }
        private static Vector3 V(float[] values) { return new Vector3(values[0], values[1], values[2]); }
        private static Transform Child(Transform parent, string name, Vector3 position)
        {
            var go = new GameObject("HeadmanPortrait " + name); go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false); go.transform.localPosition = position;
            go.transform.localRotation = Quaternion.identity; go.transform.localScale = Vector3.one; return go.transform;
        }
        internal void SetVisible(bool visible)
        {
            if (Renderer != null) Renderer.enabled = visible;
            foreach (var item in eyes) if (item.Renderer != null) item.Renderer.enabled = visible;
        }
        internal void Update()
        {
            if (root == null || jawBone == null || Renderer == null) return;
            hitFlash.Update();
            // Capping dt at 0.1 s stops a long frame from jumping the smoothing all the way.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            bool biteActive = bite != null && bite.gameObject.activeInHierarchy;
            bool chaseActive = Active(chase);
            bool closedActive = Active(closed);
            float target = FacialMotion.JawOpening(
                biteActive,
                gumBottom == null ? 0f : gumBottom.localEulerAngles.x,
                gumTop == null ? 0f : gumTop.localEulerAngles.x,
                closedActive,
                Active(halfOpen),
                chaseActive);
            // During a bite, a closing or unchanged target is taken at once so the jaw snaps shut
            // on impact. Otherwise the jaw follows with rate 45 during a bite and 14 outside it.
            currentJaw = biteActive && target <= currentJaw
                ? target
                : Mathf.Lerp(currentJaw, target, FacialMotion.Follow(dt, biteActive ? 45f : 14f));
            jawBone.localRotation = Quaternion.AngleAxis(currentJaw * assets.Jaw.maxOpenAngle, V(assets.Jaw.axis));
            bool visible = root.gameObject.activeInHierarchy && Renderer.enabled;
            if (visible && biteActive && currentJaw > 0.2f && !jawOpenedObserved) { jawOpenedObserved = true; log("Facial jaw opening observed above 0.2 from the native bite animation."); }
            if (visible && biteActive && currentJaw < 0.05f && jawOpenedObserved && !jawClosedObserved) { jawClosedObserved = true; log("Facial jaw closure observed at the native bite impact."); }
            float tongue = 0f;
            if (assets.TongueOutIndex >= 0)
            {
                tongue = FacialMotion.TongueOpening(biteActive, currentJaw, chaseActive, closedActive);
                Renderer.SetBlendShapeWeight(assets.TongueOutIndex, tongue * 100f);
                if (visible && biteActive && tongue > 0.2f && !tongueOutObserved) { tongueOutObserved = true; log("Facial tongue extension observed during the native bite."); }
                // Exact zero is required, so retraction is logged only once TongueOpening returns
                // 0.
                if (visible && tongue == 0f && tongueOutObserved && !tongueRetractedObserved) { tongueRetractedObserved = true; log("Facial tongue retraction observed on bite impact or idle/closed transition."); }
                if (visible && chaseActive && !biteActive && !closedActive && currentJaw > 0.65f && tongue > 0.85f && !chaseExpressionObserved) { chaseExpressionObserved = true; log("Facial chase pose observed: wide-open jaw and very long extended tongue."); }
            }
            bool seeing = chaseActive || biteActive;
            for (int i = 0; i < eyes.Length; i++)
            {
                var eye = eyes[i];
                if (eye.Transform == null || eye.Native == null || eye.Native.Target == null || eye.Native.EyeTarget == null) continue;
                var tracked = eye.Native.EyeTarget;
                // Any native eye that is not idle counts as seeing, in addition to chase or bite.
                seeing |= !tracked.Idle;
                // Direction to the native target in the portrait root's space. Yaw comes from x
                // against z and pitch from y against the horizontal length. Example: local (1, 0,
                // 1) gives yaw 45, clamped to at most 20.
                var local = root.InverseTransformDirection(eye.Native.Target.position - eye.Transform.position);
                if (local.sqrMagnitude < 0.000001f) continue;
                var yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                var pitch = -Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg;
                float yawLimit = Mathf.Min(20f, Mathf.Abs(tracked.Limit.y));
                float pitchLimit = Mathf.Min(15f, Mathf.Abs(tracked.Limit.x));
                var rotation = Quaternion.Euler(Mathf.Clamp(pitch, -pitchLimit, pitchLimit), Mathf.Clamp(yaw, -yawLimit, yawLimit), 0f);
                // The native eye speed, clamped to 2–20, sets how fast the gaze follows.
                eye.Transform.localRotation = Quaternion.Slerp(eye.Transform.localRotation, rotation, FacialMotion.Follow(dt, Mathf.Clamp(tracked.Speed, 2f, 20f)));
            }
            // Alert aims at 1 while seeing, otherwise at half the jaw opening. Example: jaw 0.6
            // while not seeing gives a target of 0.3.
            currentAlert = Mathf.Lerp(currentAlert, Mathf.Max(seeing ? 1f : 0f, currentJaw * 0.5f), FacialMotion.Follow(dt, 8f));
            float now = Time.time;
            if (now >= nextBlink)
            {
                blinkStart = now;
                blinkVisibleStart = visible;
                // The next blink comes 1.8–3.6 s later while seeing, otherwise 2.5–5.5 s later.
                nextBlink = now + (seeing ? 1.8f : 2.5f) + (float)random.NextDouble() * (seeing ? 1.8f : 3f);
            }
            // If an occlusion/visibility transition lands after the blink
            // start was set, the observation is not representative visible
            // playback; only a fully visible pass is recorded.
            if (!visible && now - blinkStart < 0.212f) blinkVisibleStart = false;
            float left = FacialMotion.Blink(now - blinkStart);
            // The right eyelid runs 0.012 s behind the left.
            float right = FacialMotion.Blink(now - blinkStart - 0.012f);
            Renderer.SetBlendShapeWeight(assets.BlinkLeftIndex, left * 100f);
            Renderer.SetBlendShapeWeight(assets.BlinkRightIndex, right * 100f);
            // Fade native alert light with blinking, preventing the two
            // attention cues from contradicting one another.
            Renderer.SetBlendShapeWeight(assets.AlertIndex, currentAlert * (1f - Mathf.Max(left, right)) * 100f);
            // The blink is logged only if the portrait was visible from the blink start through
            // the whole 0.212 s window.
            if (!blinkObserved && blinkVisibleStart && visible && now - blinkStart >= 0.212f)
            {
                blinkObserved = true;
                log("Facial blink completed on both eyelids while the portrait was visible.");
            }
            // The tongue pose is passed on after the blend shapes are set, together with the
            // visibility flag.
            if (tonguePhysics != null) tonguePhysics.SetPoseAndApply(tongue, visible);
        }
        private static bool Active(Transform value) { return value != null && value.gameObject.activeInHierarchy; }
        /// <summary>
        /// Only the hit flash is released here; Restore in the binding destroys the portrait and
        /// its bones.
        /// </summary>
        internal void Dispose() { if (hitFlash != null) hitFlash.Dispose(); }
        /// <summary>
        /// Links a portrait eye to its renderer and the native eye whose target it follows.
        /// </summary>
        private sealed class Eye { internal Transform Transform; internal Renderer Renderer; internal EnemyHeadEye Native; }
    }
}

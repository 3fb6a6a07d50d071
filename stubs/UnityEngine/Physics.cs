// Stand-in for the Unity engine's physics: plain point-mass bodies under gravity, accelerations
// and one spring joint drive held within its linear limit. Written from the plug-ins' calls.
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Acceleration = 5 }
    public enum RigidbodyConstraints { FreezeRotation = 112 }
    public enum RigidbodyInterpolation { None = 0 }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1 }
    public enum JointProjectionMode { None = 0 }

    public struct SoftJointLimitSpring { public float spring, damper; }
    public struct JointDrive { public float positionSpring, positionDamper, maximumForce; }
    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }

    public sealed class Rigidbody : Component
    {
        Vector3 acceleration;
        Vector3? moveTarget;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public float linearDamping { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        /// <summary>Bodies do not sleep here.</summary>
        public void WakeUp() { }
        /// <summary>A kinematic body gets there in the next physics step.</summary>
        public void MovePosition(Vector3 position) { moveTarget = position; }
        public void AddForce(Vector3 force, ForceMode mode) { acceleration += force; }

        internal void StepKinematic()
        {
            if (moveTarget.HasValue) position = moveTarget.Value;
            moveTarget = null;
            acceleration = Vector3.zero;
        }

        internal void StepDynamic(float dt)
        {
            Vector3 a = acceleration + (useGravity ? Physics.gravity : Vector3.zero);
            acceleration = Vector3.zero;
            moveTarget = null;
            ConfigurableJoint joint = GetComponent<ConfigurableJoint>();
            Rigidbody other = joint == null ? null : joint.connectedBody;
            Vector3 anchor = Vector3.zero;
            if (other != null)
            {
                // The drive pulls the joint's anchor toward the connected anchor, axis by axis.
                anchor = other.transform.TransformPoint(joint.connectedAnchor);
                Vector3 d = anchor - transform.TransformPoint(joint.anchor), dv = other.linearVelocity - linearVelocity;
                // The drive here ignores targetPosition, targetVelocity and the x/y/z motion
                // settings, and no rotation is simulated; in Unity a Locked axis holds the body on
                // that axis and the drive aims at targetPosition.
                a += new Vector3(Drive(joint.xDrive, d.x, dv.x), Drive(joint.yDrive, d.y, dv.y), Drive(joint.zDrive, d.z, dv.z)) * (1f / mass);
            }
            Vector3 v = (linearVelocity + a * dt) * (1f / (1f + linearDamping * dt));
            if (v.magnitude > maxLinearVelocity) v = v.normalized * maxLinearVelocity;
            Vector3 p = position + v * dt;
            if (other != null)
            {
                // Held within the linear limit around the connected anchor; outward speed is lost.
                Vector3 offset = p - anchor;
                float limit = joint.linearLimit.limit;
                if (offset.magnitude > limit)
                {
                    Vector3 n = offset.normalized;
                    p = anchor + n * limit;
                    float outward = Vector3.Dot(v, n);
                    if (outward > 0f) v -= n * outward;
                }
            }
            linearVelocity = v;
            position = p;
        }

        static float Drive(JointDrive drive, float offset, float speed)
        {
            return Mathf.Clamp(drive.positionSpring * offset + drive.positionDamper * speed, -drive.maximumForce, drive.maximumForce);
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        /// <summary>
        /// Never read in this stub, so connectedAnchor stays as set; Unity computes it from the
        /// bodies' placement while this is true.
        /// </summary>
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; }
        public bool enableCollision { get; set; }
    }

    public sealed class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; }
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public SoftJointLimit linearLimit { get; set; }
    }

    internal static class Physics
    {
        /// <summary>
        /// Fixed in this stub; Unity's Physics.gravity can be set and only defaults to this value.
        /// </summary>
        internal static Vector3 gravity { get { return new Vector3(0f, -9.81f, 0f); } }

        /// <summary>Kinematic bodies move first, so joints pull toward where they now stand.</summary>
        internal static void Step(float dt)
        {
            var bodies = Object.Live.OfType<Rigidbody>().Where(b => b.gameObject.activeInHierarchy && b.gameObject.scene.IsValid()).ToArray();
            foreach (Rigidbody body in bodies) if (body.isKinematic) body.StepKinematic();
            foreach (Rigidbody body in bodies) if (!body.isKinematic) body.StepDynamic(dt);
        }
    }
}

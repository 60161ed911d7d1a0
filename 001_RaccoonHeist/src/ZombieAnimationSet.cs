/*
 * Holds zombie animation data, builds a cosmetic ragdoll from an Animator's humanoid bones, and
 * mirrors a vehicle's panels as colliders that only the ragdoll touches. ZombieRagdoll builds
 * jointed capsule rigidbodies under a hidden root when it is constructed. Begin snaps those bodies
 * to the bones and launches them. Each frame, ApplyPose copies their pose back onto the bones at a
 * capped rate, and BeginRecovery and BlendRecovery later hand the bones back to animation.
 * ZombieVehicleContact is sampled with the vehicle's transform and motion, then moved every fixed
 * step. Both classes put their colliders on layer 2 and destroy what they created in Dispose.
 */
using System;
using UnityEngine;

namespace RaccoonHeist
{
    [CreateAssetMenu(menuName = "Raccoon Heist/Zombie Animation Set")]
    public sealed class ZombieAnimationSet : ScriptableObject
    {
        public AnimationClip[] Idle;
        public AnimationClip[] Walk;
        public AnimationClip[] Run;
        public AnimationClip[] Attack;
        public AnimationClip[] Hit;
        public AnimationClip[] Death;
        public AnimationClip Emerge;
        public AnimationClip SpawnStand;
        [Tooltip("Metres per second measured from each clip's planted-foot travel on the reference avatar.")] public float[] WalkClipSpeeds;
        [Tooltip("Metres per second measured from each clip's planted-foot travel on the reference avatar.")] public float[] RunClipSpeeds;
        /// <summary>
        /// Range only limits editing in the inspector; a value set from code is not clamped.
        /// </summary>
        [Range(.1f, .9f)] public float EmergenceFraction = .73f;
        [Range(1, 30)] public int PosesPerSecond = 12;
        public float WalkStrideSpeed = 1.1f;
        public float RunStrideSpeed = 2.55f;
        public float ReferenceHumanScale = 1f;
    }

    /// <summary>
    /// Cosmetic-only death body. Its rigidbodies write the ordinary Animator bone pose rather
    /// than a second Animator: poses are captured at a bounded rate and replayed onto the bones.
    /// </summary>
    internal sealed class ZombieRagdoll
    {
        /// <summary>
        /// HeldOffset and HeldRotation store the last captured pose relative to the first part's
        /// body. RecoveryPosition and RecoveryRotation freeze the bone pose at the moment recovery
        /// starts.
        /// </summary>
        private sealed class Part
        {
            public HumanBodyBones Id;
            public Transform Bone;
            public Rigidbody Body;
            public Collider Collider;
            public Vector3 HeldOffset;
            public Vector3 RecoveryPosition;
            public Quaternion HeldRotation;
            public Quaternion RecoveryRotation;
        }

        /// <summary>
        /// Active is true from Begin until BeginRecovery or Reset. Recovering is true from
        /// BeginRecovery until the blend weight reaches 1 or Reset is called.
        /// </summary>
        public bool Active { get; private set; }
        public bool Recovering { get; private set; }
        private readonly GameObject root;
        private readonly Part[] parts;
        private readonly float poseRate;
        private readonly SkinnedMeshRenderer[] skins;
        /// <summary>
        /// These are the renderers' own updateWhenOffscreen flags, saved so that Reset can restore
        /// them after Begin forces them on.
        /// </summary>
        private readonly bool[] updateOffscreen;
        /// <summary>
        /// nextPose is the time of the next pose capture. vehicleContactAt is the time the deferred
        /// vehicle contact ends.
        /// </summary>
        private float nextPose, recoveryTime, recoveryDuration, vehicleContactAt;
        private bool deferredVehicleContact;

        public ZombieRagdoll(Animator animator, float posesPerSecond)
        {
            // The rate is floored at 1, so the capture interval 1/poseRate is at most one second
            // and never divides by zero.
            poseRate = Mathf.Max(1f, posesPerSecond);
            skins = animator.GetComponentsInChildren<SkinnedMeshRenderer>();
            updateOffscreen = new bool[skins.Length];
            for (int i = 0; i < skins.Length; i++) updateOffscreen[i] = skins[i].updateWhenOffscreen;
            root = new GameObject("Zombie cosmetic ragdoll");
            // The root starts inactive, so no part simulates until Begin.
            root.SetActive(false);
            var list = new System.Collections.Generic.List<Part>(11);
            // The scale is floored at 0.5. For example, a humanScale of 0.3 gives a hips capsule
            // radius of 0.15 × 0.5 = 0.075.
            float scale = Mathf.Max(.5f, animator.humanScale);
            Transform leftUpLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg),
                      rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            // When both upper legs share a parent, that shared bone is used as the hips body
            // instead of the avatar's Hips bone.
            Transform pelvis = (leftUpLeg != null && rightUpLeg != null && leftUpLeg.parent == rightUpLeg.parent) ? leftUpLeg.parent
                : animator.GetBoneTransform(HumanBodyBones.Hips);
            // When it exists, the hips part is created first, so it becomes parts[0]. ApplyPose
            // moves every bone relative to parts[0].
            Part hips = Create(HumanBodyBones.Hips, HumanBodyBones.Spine, null, .15f, 12, animator, pelvis, scale, list);
            Part chest = Create(HumanBodyBones.Chest, HumanBodyBones.Neck, hips, .16f, 10, animator, pelvis, scale, list);
            // This falls back to Spine when the avatar has no Chest bone, so Create returned null.
            if (chest == null) chest = Create(HumanBodyBones.Spine, HumanBodyBones.Neck, hips, .16f, 10, animator, pelvis, scale, list);
            // Passing LastBone as the end means the head capsule points along the bone's local up
            // axis for one radius.
            Create(HumanBodyBones.Head, HumanBodyBones.LastBone, chest, .12f, 4, animator, pelvis, scale, list);
            Part lUpper = Create(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, chest, .065f, 3, animator, pelvis, scale, list);
            Create(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, lUpper, .055f, 2, animator, pelvis, scale, list);
            Part rUpper = Create(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, chest, .065f, 3, animator, pelvis, scale, list);
            Create(HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, rUpper, .055f, 2, animator, pelvis, scale, list);
            Part lUpLeg = Create(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, hips, .095f, 7, animator, pelvis, scale, list);
            Create(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, lUpLeg, .07f, 4, animator, pelvis, scale, list);
            Part rUpLeg = Create(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, hips, .095f, 7, animator, pelvis, scale, list);
            Create(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, rUpLeg, .07f, 4, animator, pelvis, scale, list);
            parts = list.ToArray();
        }

        /// <summary>
        /// Begin restarts from a clean state on every call. It aligns each body to its bone,
        /// activates the root, then gives each body a velocity built from the mass-weighted center.
        /// </summary>
        public void Begin(Vector3 velocity, Vector3 impactPoint, float elapsed = 0f, float impactSpeed = 0f, bool overHood = false)
        {
            Reset();
            foreach (Part p in parts) p.Body.transform.SetPositionAndRotation(p.Bone.position, p.Bone.rotation);
            foreach (Part part in parts)
            {
                var joint = part.Body.GetComponent<CharacterJoint>();
                // The bodies were just moved to the current bone pose, so each anchor set in
                // Create is recomputed against the parent's new transform.
                if (joint != null) joint.connectedAnchor = joint.connectedBody.transform.InverseTransformPoint(part.Body.position);
            }
            root.SetActive(true);
            foreach (SkinnedMeshRenderer r in skins) r.updateWhenOffscreen = true;
            Vector3 center = Vector3.zero;
            float mass = 0f;
            foreach (Part p in parts)
            {
                center += p.Body.worldCenterOfMass * p.Body.mass;
                mass += p.Body.mass;
            }
            // Max(1, mass) only guards against dividing by zero when there are no parts.
            center /= Mathf.Max(1f, mass);
            Vector3 flat = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // The speed is the larger of the horizontal velocity and the supplied impactSpeed.
            float speed = Mathf.Max(flat.magnitude, impactSpeed);
            Vector3 angular = Vector3.ClampMagnitude(Vector3.Cross(impactPoint - center, flat) * .9f, 8f);
            Vector3 side = Vector3.Cross(Vector3.up, flat.normalized);
            if (speed > .1f)
            {
                // The added spin makes the component of angular along -side at least needed rad/s.
                // For example, at speed 10, needed is 4.5; if the dot product is 1, the code adds
                // -side × 5.5, leaving -4.5.
                float needed = Mathf.Clamp(2.5f + speed * .2f, 3f, 6f);
                angular += -side * Mathf.Max(0f, needed + Vector3.Dot(angular, side));
                angular = Vector3.ClampMagnitude(angular, 9f);
            }
            // A non-vehicle death starts every body at rest, with only a spin of -side. If speed
            // is near zero, flat.normalized is zero, so side is zero too.
            bool vehicle = elapsed < .5f;
            // Only an over-hood vehicle hit is deferred. During that time the limbs' priority of
            // 20 beats the panels' 10, so the limbs' exclusion of layer 2 wins and they pass
            // through the panels. ApplyPose drops the priority to 0 after 0.16 s, and then the
            // panels' include wins.
            deferredVehicleContact = vehicle && overHood;
            vehicleContactAt = Time.time + .16f;
            foreach (Part p in parts)
            {
                p.Collider.layerOverridePriority = deferredVehicleContact ? 20 : 0;
                p.Body.isKinematic = false;
                // Shins and forearms get extra spin about side in opposite directions, scaled by
                // min(speed × 0.45, 5). At speed 8 that gives +3.6 for the left shin and -2.52 for
                // the right forearm.
                float bias = p.Id == HumanBodyBones.LeftLowerLeg ? 1f : p.Id == HumanBodyBones.RightLowerLeg ? .65f :
                             p.Id == HumanBodyBones.LeftLowerArm ? -1f : p.Id == HumanBodyBones.RightLowerArm ? -.7f : 0f;
                // Each body gets the impact velocity plus 65% of the rigid-rotation velocity at
                // its own center of mass.
                p.Body.linearVelocity = vehicle ? velocity + Vector3.Cross(angular, p.Body.worldCenterOfMass - center) * .65f : Vector3.zero;
                p.Body.angularVelocity = vehicle ? angular + side * bias * Mathf.Min(speed * .45f, 5f) : -side;
                p.Body.WakeUp();
            }
            Active = true;
            // Resetting nextPose to zero forces a capture on the next ApplyPose.
            nextPose = 0f;
        }

        /// <summary>
        /// The whole pose follows the first body's live position every frame. Limb offsets and
        /// rotations only update at poseRate; at 12 poses per second that is once every 0.083 s.
        /// sinkDepth lowers every bone by the same amount.
        /// </summary>
        public void ApplyPose(float sinkDepth = 0f)
        {
            if (!Active || parts.Length == 0) return;
            // This ends the deferred hood pass-through that Begin started.
            if (deferredVehicleContact && Time.time >= vehicleContactAt)
            {
                foreach (Part p in parts) p.Collider.layerOverridePriority = 0;
                deferredVehicleContact = false;
            }
            Vector3 holderPosition = parts[0].Body.position;
            if (Time.time >= nextPose)
            {
                nextPose = Time.time + 1f / poseRate;
                foreach (Part p in parts)
                {
                    p.HeldOffset = p.Body.position - holderPosition;
                    p.HeldRotation = p.Body.rotation;
                }
            }
            Vector3 sink = Vector3.down * sinkDepth;
            foreach (Part p in parts) p.Bone.SetPositionAndRotation(holderPosition + p.HeldOffset + sink, p.HeldRotation);
        }

        /// <summary>Captures the final ragdoll pose and starts blending the bones back to the animated pose.</summary>
        public void BeginRecovery(float duration)
        {
            if (!Active) return;
            // This writes the latest held pose onto the bones so they can be read back as the
            // recovery start pose.
            ApplyPose(0f);
            foreach (Part part in parts)
            {
                part.RecoveryPosition = part.Bone.position;
                part.RecoveryRotation = part.Bone.rotation;
                // Making the bodies kinematic and deactivating the root stops the simulation. The
                // bodies stay in place and are reused by BlendRecovery.
                part.Body.isKinematic = true;
            }
            root.SetActive(false);
            Active = false;
            Recovering = true;
            recoveryTime = Time.time;
            // The duration is floored at 0.1 s, so the division in BlendRecovery is never by zero.
            recoveryDuration = Mathf.Max(.1f, duration);
        }

        /// <summary>Smoothly hands authority back after ordinary locomotion has already been animating the Animator.</summary>
        public void BlendRecovery()
        {
            if (!Recovering) return;
            // The weight is SmoothStep of elapsed over duration. For a 1 s duration, 0.25 s gives
            // 0.156 and 0.5 s gives 0.5.
            float weight = Mathf.SmoothStep(0f, 1f, (Time.time - recoveryTime) / recoveryDuration);
            // The inactive kinematic bodies act as scratch space holding the pose the Animator
            // wrote this frame, which is read before the bones are overwritten below.
            foreach (Part part in parts) part.Body.transform.SetPositionAndRotation(part.Bone.position, part.Bone.rotation);
            foreach (Part part in parts) part.Bone.SetPositionAndRotation(
                Vector3.Lerp(part.RecoveryPosition, part.Body.transform.position, weight),
                Quaternion.Slerp(part.RecoveryRotation, part.Body.transform.rotation, weight));
            if (weight >= 1f) Recovering = false;
        }

        /// <summary>
        /// Reset returns the ragdoll to rest: kinematic bodies, no layer overrides, a hidden root,
        /// both flags cleared, and renderer settings restored.
        /// </summary>
        public void Reset()
        {
            foreach (Part p in parts)
            {
                p.Body.isKinematic = true;
                p.Collider.layerOverridePriority = 0;
            }
            deferredVehicleContact = false;
            root.SetActive(false);
            Active = Recovering = false;
            for (int i = 0; i < skins.Length; i++) skins[i].updateWhenOffscreen = updateOffscreen[i];
        }

        /// <summary>
        /// Destroying the root also destroys every part object, since they are its children.
        /// </summary>
        public void Dispose() { if (root != null) UnityEngine.Object.Destroy(root); }

        /// <summary>
        /// Create returns null when the bone is missing. A caller passing that null as a parent
        /// gets a part with no joint.
        /// </summary>
        private Part Create(HumanBodyBones id, HumanBodyBones endId, Part parent, float radius, float mass, Animator animator,
                            Transform pelvis, float scale, System.Collections.Generic.List<Part> list)
        {
            Transform bone = id == HumanBodyBones.Hips ? pelvis : animator.GetBoneTransform(id);
            if (bone == null) return null;
            Transform end = endId == HumanBodyBones.LastBone ? null : animator.GetBoneTransform(endId);
            // The part's GameObject, its body and its collider all use layer 2 and exclude layer
            // 2, so parts ignore one another. Only a collider whose override wins, like the
            // vehicle panels, reaches them.
            var go = new GameObject(id.ToString()) { layer = 2 };
            go.transform.SetParent(root.transform, false);
            go.transform.SetPositionAndRotation(bone.position, bone.rotation);
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.mass = mass;
            body.isKinematic = true;
            body.useGravity = true;
            body.linearDamping = .08f;
            body.angularDamping = .25f;
            body.maxDepenetrationVelocity = 4f;
            body.maxAngularVelocity = 18f;
            body.solverIterations = 12;
            body.solverVelocityIterations = 4;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.excludeLayers = 1 << 2;
            float r = radius * scale;
            // The segment points toward the end bone. For the head it is up × r, and the hips
            // override this with the avatar's up axis × 0.16 × scale.
            Vector3 direction = end != null ? end.position - bone.position : Vector3.up * r;
            if (id == HumanBodyBones.Hips) direction = animator.transform.up * (.16f * scale);
            Vector3 localDirection = Quaternion.Inverse(bone.rotation) * direction;
            var collider = go.AddComponent<CapsuleCollider>();
            // Limbs ignore each other on the ragdoll layer.
            collider.excludeLayers = 1 << 2;
            // The capsule axis is the largest component of the local direction. For example,
            // (0.02, -0.4, 0.05) picks y.
            int axis = Mathf.Abs(localDirection.x) > Mathf.Abs(localDirection.y) ? 0 : 1;
            if (Mathf.Abs(localDirection.z) > Mathf.Abs(localDirection[axis])) axis = 2;
            collider.direction = axis;
            collider.center = localDirection * .5f;
            collider.radius = r;
            // The capsule covers the segment plus one radius, with a minimum height of 2r. For
            // example, r = 0.095 and a 0.45 m thigh give 0.545.
            collider.height = Mathf.Max(r * 2f, direction.magnitude + r);
            if (parent != null)
            {
                var joint = go.AddComponent<CharacterJoint>();
                joint.connectedBody = parent.Body;
                joint.autoConfigureConnectedAnchor = false;
                joint.anchor = Vector3.zero;
                // The anchor sits at this bone's origin, expressed in the parent body's space.
                joint.connectedAnchor = parent.Body.transform.InverseTransformPoint(bone.position);
                // By default, twist runs about the avatar's right axis and swing about its forward
                // axis, both converted into bone space.
                joint.axis = Quaternion.Inverse(bone.rotation) * animator.transform.right;
                joint.swingAxis = Quaternion.Inverse(bone.rotation) * animator.transform.forward;
                bool shin = id == HumanBodyBones.LeftLowerLeg || id == HumanBodyBones.RightLowerLeg;
                bool forearm = id == HumanBodyBones.LeftLowerArm || id == HumanBodyBones.RightLowerArm;
                bool upperArm = id == HumanBodyBones.LeftUpperArm || id == HumanBodyBones.RightUpperArm;
                bool thigh = id == HumanBodyBones.LeftUpperLeg || id == HumanBodyBones.RightUpperLeg;
                if (shin || forearm)
                {
                    // Hinge axis: normal of the plane through the parent segment and this segment.
                    Vector3 hingePlane = Vector3.Cross(bone.position - parent.Bone.position, direction);
                    // When the two segments are nearly collinear, the hinge falls back to the
                    // avatar's right axis, flipped for forearms.
                    if (hingePlane.sqrMagnitude < .001f) hingePlane = animator.transform.right * (shin ? 1f : -1f);
                    joint.axis = Quaternion.Inverse(bone.rotation) * hingePlane.normalized;
                    // The swing axis is perpendicular to both the hinge and the segment.
                    joint.swingAxis = Vector3.Cross(joint.axis, localDirection.normalized).normalized;
                }
                // Limits are in degrees. Shins and forearms bend -20 to 125 with 12 degrees of
                // swing. Any other jointed part not named here, such as the chest or head, uses
                // ±45 twist with 50/35 swing.
                joint.lowTwistLimit = new SoftJointLimit { limit = shin || forearm ? -20 : thigh ? -75 : upperArm ? -100 : -45 };
                joint.highTwistLimit = new SoftJointLimit { limit = shin || forearm ? 125 : thigh ? 85 : upperArm ? 100 : 45 };
                joint.swing1Limit = new SoftJointLimit { limit = shin || forearm ? 12 : upperArm ? 100 : thigh ? 60 : 50 };
                joint.swing2Limit = new SoftJointLimit { limit = shin || forearm ? 12 : upperArm ? 85 : thigh ? 45 : 35 };
                joint.enablePreprocessing = false;
                // Projection pulls a part back when its separation exceeds 0.12 m or 30 degrees.
                joint.enableProjection = true;
                joint.projectionDistance = .12f;
                joint.projectionAngle = 30f;
            }
            var part = new Part { Id = id, Bone = bone, Body = body, Collider = collider };
            list.Add(part);
            return part;
        }
    }

    /// <summary>
    /// Mirrors the vehicle's rendered panels as mesh colliders on the ragdoll layer for death contact.
    /// The colliders reuse the existing meshes; nothing extra is rendered.
    /// </summary>
    internal sealed class ZombieVehicleContact
    {
        private readonly Transform vehicle;
        private readonly GameObject root;
        private readonly Rigidbody body;
        private readonly MeshFilter[] sources;
        private readonly MeshCollider[] surfaces;
        private readonly Renderer[] renderers;
        private readonly PhysicsMaterial material;
        /// <summary>
        /// These hold the last sample, which FixedStep extrapolates from.
        /// </summary>
        private Vector3 position;
        private Vector3 velocity;
        private Quaternion rotation;
        private float sampledAt;

        public ZombieVehicleContact(Transform owner, MeshFilter[] panels)
        {
            vehicle = owner;
            sources = panels;
            root = new GameObject("Vehicle ragdoll contact") { layer = 2 };
            root.transform.SetPositionAndRotation(owner.position, owner.rotation);
            body = root.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            material = new PhysicsMaterial("Ragdoll hood contact")
            {
                dynamicFriction = .28f, staticFriction = .35f, bounciness = .08f,
                frictionCombine = PhysicsMaterialCombine.Minimum, bounceCombine = PhysicsMaterialCombine.Minimum
            };
            surfaces = new MeshCollider[panels.Length];
            renderers = new Renderer[panels.Length];
            for (int i = 0; i < panels.Length; i++)
            {
                // A null panel or mesh leaves a null slot in surfaces, which Sample skips.
                if (panels[i] == null || panels[i].sharedMesh == null) continue;
                var child = new GameObject(panels[i].name + " ragdoll surface") { layer = 2 };
                child.transform.SetParent(root.transform, false);
                MeshCollider collider = surfaces[i] = child.AddComponent<MeshCollider>();
                collider.sharedMesh = panels[i].sharedMesh;
                collider.sharedMaterial = material;
                collider.excludeLayers = ~(1 << 2); // Collides only with ragdoll limbs.
                collider.includeLayers = 1 << 2;
                // This priority of 10 sits between the ragdoll's 0 and 20, which is what lets
                // Begin defer hood contact.
                collider.layerOverridePriority = 10;
                renderers[i] = panels[i].GetComponent<Renderer>();
            }
            // The first sample activates the root and places the body at the vehicle.
            Sample(Vector3.zero);
        }

        public void Sample(Vector3 motion)
        {
            position = vehicle.position;
            rotation = vehicle.rotation;
            velocity = motion;
            sampledAt = Time.time;
            // When the root is inactive, at first use or after Reset, the body is teleported
            // before activation rather than moved from a stale pose.
            if (!root.activeSelf)
            {
                body.position = position;
                body.rotation = rotation;
                root.SetActive(true);
            }
            for (int i = 0; i < surfaces.Length; i++)
            {
                if (surfaces[i] == null) continue;
                // A panel only collides while its renderer exists, is enabled and is not forced
                // off, so hidden panels give no contact.
                surfaces[i].enabled = renderers[i] != null && renderers[i].enabled && !renderers[i].forceRenderingOff;
                Transform child = surfaces[i].transform;
                child.localPosition = vehicle.InverseTransformPoint(sources[i].transform.position);
                child.localRotation = Quaternion.Inverse(rotation) * sources[i].transform.rotation;
                // The root keeps unit scale, so copying the source's lossyScale as local scale
                // reproduces its world size.
                child.localScale = sources[i].transform.lossyScale;
            }
        }

        public void FixedStep()
        {
            if (!root.activeSelf) return;
            // Extrapolation is capped at 0.1 s. For example, 20 m/s with 0.05 s elapsed since the
            // sample places the body 1 m ahead.
            Vector3 predicted = position + velocity * Mathf.Clamp(Time.fixedTime - sampledAt, 0f, .1f);
            // A gap over 5 m (sqrMagnitude 25) is applied as a teleport instead of a kinematic
            // move.
            if ((predicted - body.position).sqrMagnitude > 25f) { body.position = predicted; body.rotation = rotation; }
            else { body.MovePosition(predicted); body.MoveRotation(rotation); }
        }

        /// <summary>
        /// The next Sample reactivates the root and snaps the body into place.
        /// </summary>
        public void Reset() { root.SetActive(false); }
        /// <summary>
        /// This destroys the root with its surfaces, and the physics material created in the
        /// constructor.
        /// </summary>
        public void Dispose() { UnityEngine.Object.Destroy(root); UnityEngine.Object.Destroy(material); }
    }
}

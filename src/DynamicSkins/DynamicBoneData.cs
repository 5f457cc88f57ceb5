/*
 * Holds one part's physics settings, which DynamicSkinManager copies field by field onto the
 * DynamicBone it adds to each freshly attached part. Names such as the root and the exclusions are
 * stored as plain strings and are resolved only at that point, among the transforms under the
 * part's own instance.
 */
using System.Collections.Generic;
using UnityEngine;
using static DynamicBone;

namespace RuneFoxMods.DynamicSkins
{
    // The settings of the DynamicBone that a part gets when it is attached.
    public class DynamicBoneData
    {
        /// <summary>
        /// Matched by exact name against the part instance's transforms, the instance itself
        /// included. No match leaves the DynamicBone's root null.
        /// </summary>
        public string rootName;
        public float damping;
        public AnimationCurve dampingDistrib;
        public float elasticity;
        public AnimationCurve elasticityDistrib;
        public float stiffness;
        public AnimationCurve stiffnessDistrib;
        public float inert;
        public AnimationCurve inertDistrib;
        public float radius;
        public AnimationCurve radiusDistrib;
        public float endLength;
        public Vector3 endOffset;
        public Vector3 gravity;
        public Vector3 force;
        public List<DynamicBoneColliderData> colliders;
        /// <summary>
        /// Each name is resolved the same way as rootName, and a name that matches nothing becomes
        /// a null entry. The list must not be null, since AddDynamicBone enumerates it.
        /// </summary>
        public List<string> exclusions;
        public FreezeAxis freezeAxis;

        /// <summary>
        /// Lists and curves are stored by reference, not copied, so a later change to one of them
        /// also shows in every DynamicBone built from this data afterwards.
        /// </summary>
        public DynamicBoneData(string rootName, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib, float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib, float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, FreezeAxis freezeAxis)
        {
            this.rootName = rootName;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.gravity = gravity;
            this.force = force;
            this.colliders = colliders;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    // A collider for a part's DynamicBone. The plugin gives its parts none.
    public class DynamicBoneColliderData
    {
    }
}

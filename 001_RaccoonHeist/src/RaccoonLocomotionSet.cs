/*
 * Asset holding the raccoon's locomotion clips and animator controller; its tooltips give Motion
 * eight clips in order, PivotPoses four, and VisualScale applied when extracting root travel.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>The authored root-motion/pivot clip library for the raccoon's locomotion.</summary>
    public sealed class RaccoonLocomotionSet : ScriptableObject
    {
        public AnimationClip WalkRoot;
        public AnimationClip RunRoot;
        public RuntimeAnimatorController Controller;
        [Tooltip("World scale of the raccoon's visual rig, used when extracting root travel.")]
        public float VisualScale = 2f;
        [Tooltip("Walk/run starts, walk/run stops, left/right 90, left/right 180. Transition root curves use world metres.")]
        public AnimationClip[] Motion = new AnimationClip[8];
        public AnimationClip[] PivotPoses = new AnimationClip[4];
    }
}

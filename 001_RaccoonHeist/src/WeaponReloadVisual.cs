/*
 * Shows a reload effect on a weapon model. Bind finds the renderers whose materials have
 * _WeaponReload and measures the model's extent along local Z. SetState turns each frame's reload
 * state into opacity, progress and a pose weight. Present writes these, plus a plane that maps
 * world positions onto that Z extent, into property blocks, and emits vapor while reloading. Bind
 * must run before the others; until then root is null and they do nothing.
 */
using System;
using UnityEngine;
namespace RaccoonHeist
{
    public sealed class WeaponReloadVisual
    {
        static readonly int StateId = Shader.PropertyToID("_WeaponReload");
        static readonly int PlaneId = Shader.PropertyToID("_WeaponReloadPlane");
        static readonly int ColorId = Shader.PropertyToID("_WeaponReloadColor");
        readonly ParticleSystem vapor;
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        Renderer[] surfaces = Array.Empty<Renderer>();
        Transform root, muzzle, vent;
        /// <summary>
        /// baseZ and length give the model's span along local Z; emission stores fractional
        /// particles between frames.
        /// </summary>
        float baseZ, length, opacity, progress, emission;
        bool wasReloading;
        int vaporSequence;
        public float PoseWeight { get; private set; }
        public bool IsReloading { get; private set; }
        public WeaponReloadVisual(ParticleSystem vapor) { this.vapor=vapor; }
        public void Bind(Transform model,Transform muzzle,Transform vent)
        {
            Reset(); root=model; this.muzzle=muzzle; this.vent=vent;
            surfaces=Array.FindAll(model.GetComponentsInChildren<Renderer>(true),
                surface=>Array.Exists(surface.sharedMaterials,
                    material=>material!=null && material.HasProperty(StateId)));
            // Starting at opposite infinities lets the first corner set both limits.
            baseZ=float.PositiveInfinity; float farZ=float.NegativeInfinity;
            foreach(var surface in surfaces)
            {
                Bounds bounds=surface.localBounds;
                // The bits of corner pick the sign on each axis (bit 0 for x, bit 1 for y, bit 2
                // for z), e.g. corner 5 is (+x, −y, +z). Each corner is moved from renderer space
                // into model space.
                for(int corner=0;corner<8;corner++)
                {
                    Vector3 local=bounds.center+Vector3.Scale(bounds.extents,new Vector3(
                        (corner&1)==0?-1:1,(corner&2)==0?-1:1,(corner&4)==0?-1:1));
                    float z=model.InverseTransformPoint(surface.transform.TransformPoint(local)).z;
                    baseZ=Mathf.Min(baseZ,z); farZ=Mathf.Max(farZ,z);
                }
            }
            // With no matching renderers, the span falls back to 0..1.
            if(surfaces.Length==0) { baseZ=0; farZ=1; }
            // A minimum length of 0.01 keeps the division in Present away from zero.
            length=Mathf.Max(.01f,farZ-baseZ);
        }
        public void SetState(bool reloading,float normalizedProgress,float duration,
            bool magazineReady,bool available,WeaponFeedback feedback,float deltaTime)
        {
            if(root==null || !available || !feedback.ReloadPresentation)
            {
                Reset();
                return;
            }
            IsReloading=reloading;
            if(reloading)
            {
                opacity=1;
                progress=Mathf.Clamp01(normalizedProgress);
                float elapsed=progress*duration;
                float remaining=(1-progress)*duration;
                // The pose eases in over the first 0.6 s and out over the last 0.3 s. Example: a 2
                // s reload at progress 0.1 has 0.2 s elapsed, giving Ease(0.333) ≈ 0.21 and a
                // weight of about 0.21.
                PoseWeight=Ease(elapsed/.6f)*Ease(remaining/.3f);
            }
            else
            {
                // A reload that ends without a ready magazine counts as cancelled and clears at
                // once instead of fading.
                if(wasReloading && !magazineReady)
                {
                    Reset();
                    return;
                }
                // A finished reload holds progress at 1 while opacity fades to zero over 0.16 s.
                if(wasReloading) progress=1;
                opacity=Mathf.MoveTowards(opacity,0,deltaTime/.16f);
                PoseWeight=0; emission=0;
            }
            wasReloading=reloading;
        }
        static float Ease(float value)
        {
            float x=Mathf.Clamp01(value);
            // Smootherstep, 6x⁵ − 15x⁴ + 10x³: it goes from 0 to 1 with zero slope at both ends.
            return x*x*x*(x*(6*x-15)+10);
        }
        public void Present(WeaponFeedback feedback,float deltaTime)
        {
            if(root==null) return;
            var worldToLocal=root.worldToLocalMatrix;
            // Row 2 of world-to-local gives local Z. After scaling and offsetting, dot(plane,
            // (world, 1)) is 0 at baseZ and 1 at the far end. Example: baseZ −0.2 and length 0.8
            // map local Z 0.2 to 0.5.
            Vector4 plane=worldToLocal.GetRow(2)/length;
            plane.w-=baseZ/length;
            foreach(var surface in surfaces)
            {
                if(surface==null) continue;
                surface.GetPropertyBlock(properties);
                properties.SetVector(StateId,new Vector4(opacity,progress,0,0));
                properties.SetVector(PlaneId,plane);
                properties.SetColor(ColorId,feedback.ReloadColor);
                surface.SetPropertyBlock(properties);
            }
            if(!IsReloading || vapor==null) return;
            // Particles build up at 16 per second, capped at 3 pending, so one long frame emits at
            // most 3. At 1/60 s a particle comes out about every 4th frame.
            emission=Mathf.Min(3,emission+deltaTime*16);
            while(emission>=1f)
            {
                emission--;
                // Odd sequence numbers use the muzzle and even ones the vent, so emission
                // alternates between them and falls back to root if one is missing.
                Transform source=((++vaporSequence)&1)==0?vent:muzzle;
                if(source==null) source=root;
                vapor.Emit(new ParticleSystem.EmitParams{
                    position=source.position+UnityEngine.Random.insideUnitSphere*.006f,
                    velocity=Vector3.up*UnityEngine.Random.Range(.12f,.21f)+
                        root.right*UnityEngine.Random.Range(-.025f,.025f),
                    startSize=UnityEngine.Random.Range(.07f,.1f),
                    startLifetime=UnityEngine.Random.Range(.6f,.9f),
                    rotation=UnityEngine.Random.Range(0,360),
                    startColor=Color.Lerp(
                        new Color(.64f,.69f,.67f,.28f),new Color(.52f,.73f,.57f,.24f),progress)
                },1);
            }
        }
        public void Reset()
        {
            emission=progress=opacity=PoseWeight=0;
            IsReloading=wasReloading=false;
            // Stopping also clears particles already alive, so no vapor lingers after a reset.
            if(vapor!=null) vapor.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach(var surface in surfaces)
            {
                if(surface==null) continue;
                surface.GetPropertyBlock(properties);
                // Zeroing the state vector turns the effect off; the plane and colour are left as
                // they are.
                properties.SetVector(StateId,Vector4.zero);
                surface.SetPropertyBlock(properties);
            }
        }
    }
}

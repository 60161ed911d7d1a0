/*
 * Animates a turret swapping weapon models. The trigger is either a survivor's purchase, timed
 * from its purchase frame, or a local change of weapon lasting 0.55 s. Select runs first each
 * frame: it decides whether a swap is under way and which model index to show. The old model is
 * shown for the first 30% of the swap and the new one after that. Present then scales, tilts and
 * lights that model. Only one model, touched, is altered at a time. Restore puts back its scale
 * and rotation as captured at construction and clears its glow.
 */
using System;
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    public sealed class WeaponPurchaseVisual
    {
        static readonly int GlowId = Shader.PropertyToID("_WeaponMorph");
        readonly QuantumTurretView.WeaponModel[] models;
        readonly Vector3[] scales;
        readonly Quaternion[] rotations;
        /// <summary>
        /// Per model, only the renderers with a material that has _WeaponMorph; those are the only
        /// ones Glow writes to.
        /// </summary>
        readonly Renderer[][] surfaces;
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        const float SwitchDuration = .55f;

        /// <summary>
        /// A value of -1 means none; touched is the index of the model currently altered.
        /// </summary>
        int confirmedWeapon = -1, switchPrevious = -1, switchFrame = -1, touched = -1;
        float phase; bool incoming;
        public bool Active { get; private set; }
        public WeaponPurchaseVisual(QuantumTurretView.WeaponModel[] models)
        {
            this.models = models;
            scales = new Vector3[models.Length];
            rotations = new Quaternion[models.Length];
            surfaces = new Renderer[models.Length][];
            for(int i=0;i<models.Length;i++)
            {
                scales[i] = models[i].Root.transform.localScale;
                rotations[i] = models[i].Root.transform.localRotation;
                surfaces[i] = Array.FindAll(models[i].Root.GetComponentsInChildren<Renderer>(true),
                    r => Array.Exists(r.sharedMaterials, m => m != null && m.HasProperty(GlowId)));
            }
        }
        public int Select(HeistSurvivor survivor,int frameNumber,float deltaTime,
            float purchaseDuration,bool available)
        {
            int weapon = survivor.Weapon;
            // A change in the survivor's weapon starts a local switch timed from this frame.
            if(weapon!=confirmedWeapon)
            {
                switchPrevious = confirmedWeapon;
                switchFrame = frameNumber;
                confirmedWeapon = weapon;
            }
            // While unavailable the local switch is dropped, so a change seen then is never
            // animated later.
            if(!available) switchPrevious = -1;
            // Example: 30 frames after the purchase at 1/60 s gives 0.5 s.
            float elapsed=(frameNumber-survivor.WeaponPurchaseFrame)*deltaTime;
            float duration=purchaseDuration;
            int previous=survivor.PreviousWeapon;
            // Purchase timing takes priority. If no purchase is in progress, the local switch
            // timing and SwitchDuration are used instead.
            bool buying=survivor.WeaponPurchaseSequence>0 && elapsed>=0 && elapsed<duration;
            if(!buying)
            {
                previous=switchPrevious;
                elapsed=(frameNumber-switchFrame)*deltaTime;
                duration=SwitchDuration;
            }
            Active=available && elapsed>=0 && elapsed<duration && previous>=0 && previous<models.Length && previous!=weapon;
            if(!Active)
            {
                Restore();
                return weapon;
            }
            phase=Mathf.Clamp01(elapsed/duration);
            // Example: with a 1 s purchase and 0.4 s elapsed, phase is 0.4, so the new weapon is
            // showing.
            incoming=phase>=.3f;
            int target=incoming?weapon:previous;
            // When the target model changes, the previous one is restored before the new one is
            // altered.
            if(touched!=target)
            {
                Restore();
                touched=target;
            }
            return target;
        }
        public void Present()
        {
            if(!Active || touched<0) return;
            Transform t=models[touched].Root.transform;
            float glow;
            if(!incoming)
            {
                // The outgoing model shrinks to (0.22, 0.32, 0.22) between phase 0.1 and 0.3. Its
                // tilt peaks at mid-shrink, and its glow ramps up over phase 0–0.16.
                float pull=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.1f,.3f,phase));
                t.localScale=Vector3.Scale(scales[touched],Vector3.Lerp(Vector3.one,
                    new Vector3(.22f,.32f,.22f),pull));
                t.localRotation=rotations[touched]*Quaternion.Euler(0,0,
                    Mathf.Sin(pull*Mathf.PI)*-7);
                glow=Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,.16f,phase));
            }
            else
            {
                float x=Mathf.InverseLerp(.3f,1,phase);
                // At x = 0, scale is 0, so the incoming model starts at the shrunken size and
                // springs past full size before settling. The dent adds a wobble that decays, and
                // the glow fades out between x 0.16 and 0.8.
                float scale=1-Mathf.Exp(-8*x)*Mathf.Cos(13*x);
                float dent=Mathf.Sin(x*23)*Mathf.Exp(-5*x);
                Vector3 shape=Vector3.LerpUnclamped(new Vector3(.22f,.32f,.22f),Vector3.one,scale);
                shape+=new Vector3(dent*.12f,-dent*.08f,dent*.06f);
                t.localScale=Vector3.Scale(scales[touched],shape);
                t.localRotation=rotations[touched]*Quaternion.Euler(dent*5,dent*-4,dent*9);
                glow=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.16f,.8f,x));
            }
            Glow(touched,glow);
        }
        void Glow(int index,float amount)
        {
            foreach(var surface in surfaces[index])
            {
                if(surface==null) continue;
                // Reading the block first keeps any other values already set on the renderer.
                surface.GetPropertyBlock(properties);
                properties.SetFloat(GlowId,amount);
                surface.SetPropertyBlock(properties);
            }
        }
        void Restore()
        {
            if(touched<0) return;
            Transform t=models[touched].Root.transform;
            t.localScale=scales[touched];
            t.localRotation=rotations[touched];
            Glow(touched,0);
            touched=-1;
        }
        /// <summary>
        /// Forgets the confirmed weapon, so the next Select records the current one as a change
        /// from -1, which Active rejects.
        /// </summary>
        public void Reset()
        {
            Restore();
            Active=false;
            switchFrame=switchPrevious=confirmedWeapon=-1;
        }
    }
}

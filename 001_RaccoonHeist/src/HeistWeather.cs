/*
 * Drives cosmetic weather from simulation time. Each Update turns the verified Quantum frame into
 * seconds, evaluates a WeatherSample, and pushes it into global shader properties, RenderSettings
 * fog and rain audio. It also feeds the helpers for shelter exposure, precipitation and ground
 * fog. LateUpdate then updates player wakes, wet actors, contacts, clouds and mist colour.
 * OnEnable checks references, records the scene's original fog, and builds the helpers and runtime
 * audio; the captured flag keeps both update methods idle until that has happened. OnDisable
 * restores the fog, zeroes the globals and disposes the helpers.
 */
using Photon.Deterministic;
using Quantum;
using Quantum.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RaccoonHeist
{
    /// <summary>
    /// A negative execution order makes this Update run before default-order scripts, so the
    /// globals it sets are already current when they update in the same frame.
    /// </summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(-20)]
    public sealed class HeistWeather : MonoBehaviour
    {
        static readonly int StateId=Shader.PropertyToID("_HeistWeather");
        static readonly int SurfaceId=Shader.PropertyToID("_HeistWetSurface");
        static readonly int TimeId=Shader.PropertyToID("_HeistWeatherTime");
        static readonly int WindId=Shader.PropertyToID("_HeistWeatherWind");
        static readonly int ShelterId=Shader.PropertyToID("_HeistWeatherShelter");
        static readonly int BoundsId=Shader.PropertyToID("_HeistWeatherBounds");
        static readonly int WakeId=Shader.PropertyToID("_HeistWeatherWakes");
        static readonly int MistId=Shader.PropertyToID("_HeistMistColor");
        static readonly int BoltId=Shader.PropertyToID("_HeistLightning");
        [SerializeField] GameSettings settings;
        [SerializeField] HeistSession session;
        [SerializeField] Shader groundFogShader, precipitationShader, cloudShader;
        [Tooltip("Standalone low-poly cloud meshes; the weather field scatters these shapes.")]
        [SerializeField] Mesh[] cloudMeshes;
        [Tooltip("Optional static cloud ring, hidden while the weather cloud field is enabled.")]
        [SerializeField] Renderer authoredCloudRing;
        [Tooltip("Source colliders used only to keep cosmetic rain, mist and wetness out of shelter.")]
        [SerializeField] LayerMask shelterLayers=~((1<<2)|(1<<5));
        [SerializeField] AudioClip rainLoop, thunder;
        WeatherExposure exposure;
        WeatherPrecipitation precipitation;
        WeatherGroundFog fog;
        WeatherClouds clouds;
        WeatherActors wetActors;
        WeatherContacts contacts;
        bool cloudRingWasEnabled;
        AudioSource rainSource, thunderSource;
        AudioLowPassFilter rainFilter;
        GameObject audioRoot;
        /// <summary>
        /// Holds 4 player slots of WakesPerPlayer entries each; xyz is a world position and w is a
        /// strength. Entry slot*4 is the live head, and the next three trail behind it.
        /// </summary>
        readonly Vector4[] wakes=new Vector4[16];
        /// <summary>
        /// Per-slot position and view from the last frame, used to spot a respawn or teleport in
        /// UpdateWakes.
        /// </summary>
        readonly Vector3[] lastPositions=new Vector3[4];
        readonly QuantumRaccoonView[] wakeViews=new QuantumRaccoonView[4];
        float shelterBlend;
        /// <summary>
        /// StrikeId of the last strike whose thunder was played or skipped; -1 means none yet, so
        /// each strike is heard at most once.
        /// </summary>
        long heardStrike=-1;
        const int WakesPerPlayer=4;
        bool originalFog, captured;
        FogMode originalFogMode;
        float originalDensity;
        Vector3 lastFocus;
        /// <summary>
        /// A negative value means there is no earlier sample since the last reset, which blocks
        /// thunder on that frame.
        /// </summary>
        double previousSeconds=-1;
        object previousGame;
        public WeatherSample Current { get; private set; }
        public double Seconds { get; private set; }
        public WeatherSettings Tuning => settings.Weather;

        void OnEnable()
        {
            // Failing any check disables the component before captured is set, so Update and
            // LateUpdate stay idle.
            if(settings==null || settings.Weather==null || session==null ||
                groundFogShader==null || precipitationShader==null || cloudShader==null ||
                cloudMeshes==null || cloudMeshes.Length==0 || rainLoop==null || thunder==null)
            {
                Debug.LogError("Weather needs GameSettings, HeistSession, its three shaders, cloud meshes and rain/thunder clips.",this);
                enabled=false;
                return;
            }
            foreach(var mesh in cloudMeshes) if(mesh==null)
            {
                Debug.LogError("Weather cloud meshes must not contain empty entries.",this);
                enabled=false;
                return;
            }
            // The original fog settings are saved before Update overwrites them, so OnDisable can
            // put them back.
            originalFog=RenderSettings.fog;
            originalDensity=RenderSettings.fogDensity;
            originalFogMode=RenderSettings.fogMode;
            captured=true;
            exposure=new WeatherExposure((int)shelterLayers);
            wetActors=new WeatherActors();
            contacts=new WeatherContacts(transform,precipitationShader,wetActors);
            precipitation=new WeatherPrecipitation(transform,precipitationShader);
            fog=new WeatherGroundFog(transform,groundFogShader);
            clouds=new WeatherClouds(transform,cloudMeshes,cloudShader);
            if(authoredCloudRing!=null)
            {
                cloudRingWasEnabled=authoredCloudRing.enabled;
                // The static ring is shown only if it was enabled and weather is off; LateUpdate
                // reapplies this each frame to follow Tuning.Enabled.
                authoredCloudRing.enabled=cloudRingWasEnabled && !Tuning.Enabled;
            }
            audioRoot=new GameObject("Weather audio (runtime)") { hideFlags=HideFlags.DontSave };
            audioRoot.transform.SetParent(transform,false);
            rainSource=audioRoot.AddComponent<AudioSource>();
            rainSource.clip=rainLoop; rainSource.loop=true; rainSource.playOnAwake=false;
            rainSource.spatialBlend=0; rainSource.volume=0; rainSource.priority=150;
            // The loop starts silent and keeps playing; Update only changes its volume, so rain
            // fades in and out without restarting the clip.
            rainSource.Play();
            rainFilter=audioRoot.AddComponent<AudioLowPassFilter>();
            var thunderObject=new GameObject("Distant thunder");
            thunderObject.transform.SetParent(audioRoot.transform,false);
            thunderSource=thunderObject.AddComponent<AudioSource>();
            thunderSource.playOnAwake=false; thunderSource.spatialBlend=0; thunderSource.priority=100;
            ResetTransients();
            SceneManager.sceneLoaded+=OnAreaLoaded;
            SceneManager.sceneUnloaded+=OnAreaUnloaded;
        }

        /// <summary>
        /// Rebuilds exposure because loading or unloading a scene can add or remove shelter
        /// colliders.
        /// </summary>
        void OnAreaLoaded(Scene scene,LoadSceneMode mode)
        {
            exposure?.Refresh();
        }

        void OnAreaUnloaded(Scene scene)
        {
            exposure?.Refresh();
        }

        void Update()
        {
            if(!captured) return;
            var game=session.Runner?.Game;
            Frame simulationFrame=game?.Frames.Verified;
            // Time comes from the verified frame as frame number times fixed delta, e.g. frame 600
            // at 1/60 s gives 10 s. Without a runner the time is 0.
            Seconds=simulationFrame==null?0:
                simulationFrame.Number*simulationFrame.DeltaTime.AsDouble;
            // A new game instance, or time moving backwards, clears every transient effect so
            // nothing carries over from the last session.
            bool reset=!ReferenceEquals(previousGame,game) || Seconds<previousSeconds;
            if(reset)
            {
                ResetTransients();
                exposure.Invalidate();
            }
            previousGame=game;
            Current=WeatherSample.Evaluate(Seconds,Tuning);
            // On the first sample after a reset, a strike already under way is marked as heard, so
            // joining mid-storm plays no late thunder.
            if(previousSeconds<0 && Current.StrikeAge>=0) heardStrike=Current.StrikeId;
            float delta=Mathf.Min(Time.unscaledDeltaTime,.1f);
            Vector3 focus=session.LocalView!=null?session.LocalView.transform.position:
                session.MenuCamera.transform.position;
            // 625 is 25 squared, so a focus jump of more than 25 units drops the current rain
            // particles and the cached exposure.
            if((focus-lastFocus).sqrMagnitude>625)
            {
                precipitation.Clear();
                exposure.Invalidate();
            }
            lastFocus=focus;
            exposure.Update(focus);
            Shader.SetGlobalTexture(ShelterId,exposure.Texture);
            Shader.SetGlobalVector(BoundsId,exposure.Bounds);
            Shader.SetGlobalVector(StateId,new Vector4(Current.Rain,Current.Wetness,Current.Puddles,Current.Cloud));
            Shader.SetGlobalVector(SurfaceId,new Vector4(Tuning.WetDarkening,Tuning.PuddleCoverage,Tuning.WetHighlights,Tuning.Enabled?1:0));
            // Shader time wraps every 16384 s so the float sent to shaders stays small.
            Shader.SetGlobalFloat(TimeId,(float)(Seconds%16384));
            Shader.SetGlobalVector(WindId,new Vector4(Tuning.Wind.x,Tuning.Wind.y,0,0));
            float bearingRadians=Current.StrikeBearing*Mathf.Deg2Rad;
            // xy holds the strike bearing as a direction (sin, cos), z the flash, and w the strike
            // id folded to 0–4095.
            Shader.SetGlobalVector(BoltId,new Vector4(Mathf.Sin(bearingRadians),
                Mathf.Cos(bearingRadians),Current.Flash,Current.StrikeId%4096));
            // While weather is enabled, fog is forced on in exponential-squared mode; otherwise
            // the captured settings are used again.
            RenderSettings.fog=Tuning.Enabled || originalFog;RenderSettings.fogMode=Tuning.Enabled?FogMode.ExponentialSquared:originalFogMode;
            RenderSettings.fogDensity=Tuning.Enabled?Mathf.Lerp(Tuning.ClearFogDensity,Tuning.RainFogDensity,Current.Cloud):originalDensity;
            precipitation.Update(focus,Current,Tuning,exposure,delta);
            fog.Update(focus,Current,Tuning,exposure);
            bool exposed=exposure.IsExposed(focus+Vector3.up*.7f);
            // shelterBlend is 0 when exposed and 1 when sheltered, and moves at 2 per second, so a
            // full change takes 0.5 s.
            shelterBlend=Mathf.MoveTowards(shelterBlend,exposed?0:1,delta*2);
            // Under shelter, rain drops to 20% volume and the low-pass cutoff falls from 16000 Hz
            // to 1400 Hz.
            rainSource.volume=Current.Rain*Tuning.RainVolume*Mathf.Lerp(1f,.2f,shelterBlend);
            rainFilter.cutoffFrequency=Mathf.Lerp(16000,1400,shelterBlend);
            double elapsedSeconds=Seconds-previousSeconds;
            // Thunder lags each strike by 1.7 s plus 2.4 times a hash of its id, so the lag
            // differs per strike.
            float delay=1.7f+WeatherSample.Hash(Current.StrikeId,Tuning.Seed+19)*2.4f;
            // This fires only on the frame where StrikeAge crosses the delay. Example: delay 2.5,
            // elapsed 0.016 and age 2.51 give 2.494 one step back, so the thunder plays. Requiring
            // elapsed to be between 0 and 1 skips pauses and large jumps.
            if(Current.StrikeId>0 && Current.StrikeId!=heardStrike && previousSeconds>=0 &&
                !reset && elapsedSeconds>0 && elapsedSeconds<1 &&
                Current.StrikeAge>=delay && Current.StrikeAge-elapsedSeconds<delay)
            {
                heardStrike=Current.StrikeId;
                // Panning is limited to ±0.35 by bearing, and pitch is 0.9 plus 0.16 times a hash,
                // giving each strike its own sound.
                thunderSource.panStereo=Mathf.Sin(bearingRadians)*.35f;
                thunderSource.pitch=.9f+WeatherSample.Hash(Current.StrikeId,14)*.16f;
                thunderSource.PlayOneShot(thunder,Tuning.ThunderVolume*Mathf.Lerp(1f,.45f,shelterBlend));
            }
            previousSeconds=Seconds;
        }

        void LateUpdate()
        {
            if(!captured) return;
            // Wakes are updated in LateUpdate so they read character positions after the views
            // have moved this frame.
            UpdateWakes(Time.unscaledDeltaTime);
            Vector3 focus=session.LocalView!=null?session.LocalView.transform.position:
                session.MenuCamera.transform.position;
            wetActors.Update(session,Current,Tuning,focus,(int)shelterLayers,
                Mathf.Min(Time.unscaledDeltaTime,.1f));
            contacts.Update(session,Current,Tuning,exposure,focus,(int)shelterLayers,
                Mathf.Min(Time.unscaledDeltaTime,.1f));
            clouds.Update(focus,Current,Tuning,Seconds);
            if(authoredCloudRing!=null) authoredCloudRing.enabled=cloudRingWasEnabled && !Tuning.Enabled;
            // Mist colour is tinted by the night-lighting global (w sets the blend strength) and
            // darkened to 72% at full cloud.
            var night=Shader.GetGlobalVector("_HeistNightLighting");
            Color ambientTint=Color.Lerp(Color.white,new Color(night.x,night.y,night.z),night.w);
            Shader.SetGlobalColor(MistId,Tuning.MistColor.linear*ambientTint*Mathf.Lerp(1,.72f,Current.Cloud));
        }

        /// <summary>
        /// Uses exponential smoothing with time constants of 0.22 s for the trail and 0.6 s for
        /// fading. At 1/60 s, smoothing is about 0.073 and fade about 0.027 per frame.
        /// </summary>
        void UpdateWakes(float dt)
        {
            if(dt<=0) return;
            float delta=Mathf.Min(dt,.1f);
            float smoothing=1f-Mathf.Exp(-delta/.22f);
            float fade=1f-Mathf.Exp(-delta/.6f);
            for(int player=0;player<wakeViews.Length;player++)
            {
                // Finds the view whose PlayerSlot matches this slot index; only slots 0–3 have
                // wake entries.
                QuantumRaccoonView character=null;
                for(int candidate=0;candidate<session.RaccoonViews.Count;candidate++)
                    if(session.RaccoonViews[candidate]!=null &&
                        session.RaccoonViews[candidate].PlayerSlot==player)
                    {
                        character=session.RaccoonViews[candidate];
                        break;
                    }
                int first=player*WakesPerPlayer;
                if(character==null)
                {
                    // With no character in the slot, the positions stay put and only the strengths
                    // decay toward zero.
                    wakeViews[player]=null;
                    for(int history=first;history<first+WakesPerPlayer;history++)
                        wakes[history].w*=1-fade;
                    continue;
                }
                Vector3 position=character.transform.position+Vector3.up*.3f;
                Vector3 delta3=position-lastPositions[player];
                // For a new view, or a move of more than 5 units (25 squared), the trail snaps to
                // the current position at zero strength and speed is taken as zero, so no streak
                // is drawn across the jump.
                if(wakeViews[player]!=character || delta3.sqrMagnitude>25)
                {
                    for(int history=first;history<first+WakesPerPlayer;history++)
                        wakes[history]=new Vector4(position.x,position.y,position.z,0);
                    delta3=Vector3.zero;
                }
                wakeViews[player]=character;
                lastPositions[player]=position;
                float speed=delta3.magnitude/Mathf.Max(dt,.0001f);
                // Strength runs from 0.25 when standing to 1 at 2.5 units/s or faster, e.g. 1.25
                // units/s gives 0.625. It is 0 when weather is disabled.
                float target=Tuning.Enabled?Mathf.Lerp(.25f,1,Mathf.Clamp01(speed/2.5f)):0;
                // Strength rises with a faster 0.12 s constant and falls with the 0.6 s fade.
                float targetFade=target>wakes[first].w?1f-Mathf.Exp(-delta/.12f):fade;
                wakes[first]=new Vector4(position.x,position.y,position.z,
                    Mathf.Lerp(wakes[first].w,target,targetFade));
                // Each trail entry eases toward the entry ahead of it, scaled by 0.82 in strength,
                // so older entries are weaker and lag behind.
                for(int history=first+1;history<first+WakesPerPlayer;history++)
                {
                    Vector4 previous=wakes[history-1];
                    previous.w*=.82f;
                    wakes[history]=Vector4.Lerp(wakes[history],previous,smoothing);
                }
            }
            Shader.SetGlobalVectorArray(WakeId,wakes);
        }

        /// <summary>
        /// Clears all state tied to one session; setting previousSeconds to -1 makes the next
        /// Update treat its sample as the first.
        /// </summary>
        void ResetTransients()
        {
            wetActors?.Clear();
            contacts?.Clear();
            System.Array.Clear(wakes,0,wakes.Length);
            System.Array.Clear(wakeViews,0,wakeViews.Length);
            heardStrike=-1;
            previousSeconds=-1;
            precipitation?.Clear();
            if(thunderSource!=null) thunderSource.Stop();
        }
        void OnDisable()
        {
            SceneManager.sceneLoaded-=OnAreaLoaded;
            SceneManager.sceneUnloaded-=OnAreaUnloaded;
            // Unsubscribing above runs even when OnEnable failed, which is harmless; everything
            // below needs the state that captured marks.
            if(!captured) return;RenderSettings.fog=originalFog;RenderSettings.fogMode=originalFogMode;RenderSettings.fogDensity=originalDensity;
            Shader.SetGlobalVector(StateId,Vector4.zero);
            Shader.SetGlobalVector(SurfaceId,Vector4.zero);
            Shader.SetGlobalVector(BoltId,Vector4.zero);
            Shader.SetGlobalVector(BoundsId,Vector4.zero);
            // A black shelter texture is bound in place of the disposed exposure texture.
            Shader.SetGlobalTexture(ShelterId,Texture2D.blackTexture);
            System.Array.Clear(wakes,0,wakes.Length);
            Shader.SetGlobalVectorArray(WakeId,wakes);
            exposure?.Dispose(); precipitation?.Dispose(); fog?.Dispose(); clouds?.Dispose();
            wetActors?.Clear(); wetActors=null; contacts?.Dispose(); contacts=null;
            if(authoredCloudRing!=null) authoredCloudRing.enabled=cloudRingWasEnabled;
            if(audioRoot!=null) Object.Destroy(audioRoot);
            // Returns the fields to the state OnEnable expects, so enabling the component again
            // rebuilds everything from scratch.
            exposure=null;precipitation=null;fog=null;clouds=null;Current=default;captured=false;previousGame=null;previousSeconds=-1;
        }
    }
}

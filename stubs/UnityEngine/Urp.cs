// Stand-in for UnityEngine.Rendering and the Universal Render Pipeline: settings and pipeline assets keep their values;
// a render request raises the pipeline's camera events and draws nothing.
using System;

namespace UnityEngine {
  public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
}

namespace UnityEngine.Rendering {
  public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
  public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
  public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
  public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom = 4 }

  public struct ScriptableRenderContext { }

  public static class RenderPipelineManager {
    public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
    internal static void Render(Camera camera) {
      var context = new ScriptableRenderContext();
      beginCameraRendering?.Invoke(context, camera);
      endCameraRendering?.Invoke(context, camera);
    }
  }

  public abstract class RenderPipelineAsset : ScriptableObject { }

  public abstract class RenderPipeline {
    /// <summary>Renders the camera once into the request's target: the camera events run, nothing is drawn.</summary>
    public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) => RenderPipelineManager.Render(camera);
  }

  public static class GraphicsSettings {
    public static RenderPipelineAsset defaultRenderPipeline;
    public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
  }
}

namespace UnityEngine.Rendering.Universal {
  public class UniversalRenderPipelineAsset : RenderPipelineAsset {
    public int shadowCascadeCount = 4;
    public float shadowDistance = 50f, cascade2Split = .25f;
    public Vector2 cascade3Split = new Vector2(.1f, .3f);
    public Vector3 cascade4Split = new Vector3(.067f, .2f, .467f);
  }

  public sealed class UniversalRenderPipeline : RenderPipeline {
    public class SingleCameraRequest {
      public RenderTexture destination;
    }
  }
}

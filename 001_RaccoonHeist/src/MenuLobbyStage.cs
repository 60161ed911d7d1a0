/*
 * Presents the lobby for up to four crew: it shows a chosen number of actors and applies each
 * player's appearance. It tints each slot's pedestal by occupancy and ready state and places a
 * given camera at a fixed pose. SetVisible toggles the stage and enables actor preview animation
 * only outside play mode.
 */
using UnityEngine;

namespace RaccoonHeist {
  [DisallowMultipleComponent]
  public sealed class MenuLobbyStage : MonoBehaviour {
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    public Transform CameraPose;
    [Range(20,65)] public float FieldOfView = 40;
    public MenuActor[] Crew = new MenuActor[4];
    public Renderer[] PedestalIndicators = new Renderer[4];
    public Transform[] NameAnchors = new Transform[4];
    MaterialPropertyBlock properties;

    public void ShowCrew(int count) {
      // At least one actor always shows: count 0 shows the first, and count 9 with four actors
      // shows all four.
      for (var i = 0; i < Crew.Length; i++) if (Crew[i] != null) Crew[i].gameObject.SetActive(i < Mathf.Clamp(count,1,Crew.Length));
    }

    public void PresentPlayer(int slot,int color,bool clean,bool occupied,bool ready,int primary = 0,int secondary = 0) {
      if (slot < 0 || slot >= Crew.Length) return;
      Crew[slot]?.ApplyAppearance(color,clean,primary,secondary);
      if (slot >= PedestalIndicators.Length || PedestalIndicators[slot] == null) return;
      // One block is reused; reading the renderer's block first keeps other overrides already on
      // it.
      properties ??= new MaterialPropertyBlock();
      var indicator = PedestalIndicators[slot];
      indicator.GetPropertyBlock(properties);
      // Empty slots are dim blue-grey with 0.08 emission; occupied slots are orange until ready,
      // then green, both at 0.65 emission.
      var indicatorColor = !occupied ? new Color(.15f,.21f,.25f) : ready ? new Color(.25f,.85f,.47f) : new Color(1,.64f,.22f);
      properties.SetColor(BaseColor,indicatorColor);
      properties.SetColor(EmissionColor,indicatorColor * (occupied ? .65f : .08f));
      indicator.SetPropertyBlock(properties);
    }

    public void PresentCamera(Camera camera) {
      if (CameraPose == null || camera == null) return;
      camera.transform.SetPositionAndRotation(CameraPose.position,CameraPose.rotation);
      camera.fieldOfView = FieldOfView;
      camera.lensShift = Vector2.zero;
    }

    public void SetVisible(bool visible) {
      foreach (var actor in Crew) if (actor != null) actor.PreviewAnimation = visible && !Application.isPlaying;
      gameObject.SetActive(visible);
    }
  }
}

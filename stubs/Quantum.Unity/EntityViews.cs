// Stand-in for Quantum's Unity-side entity views: IQuantumViewContext, QuantumEntityView, QuantumEntityViewComponent and QuantumEntityViewUpdater.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quantum {
  /// <summary>Marks an object whose members the view components read as their ViewContext.</summary>
  public interface IQuantumViewContext { }

  /// <summary>Root of an entity's view prefab; follows the entity's Transform3D and drives its view components.</summary>
  public class QuantumEntityView : MonoBehaviour {
    /// <summary>Above this distance in one tick the view jumps instead of interpolating.</summary>
    const float TeleportDistance = 5f;
    internal EntityRef EntityRef { get; private set; }
    internal QuantumGame Game { get; private set; }
    internal AssetRef<EntityView> Asset;
    QuantumEntityViewComponent[] components;

    internal void Activate(QuantumEntityViewUpdater updater, QuantumGame game, EntityRef entity, AssetRef<EntityView> asset, Frame frame) {
      Game = game;
      EntityRef = entity;
      Asset = asset;
      SyncTransform(frame, null, 1f);
      components ??= GetComponentsInChildren<QuantumEntityViewComponent>(true);
      foreach (var component in components) {
        if (component == null || !component.enabled) continue;
        component.Bind(updater, this);
        try { component.OnActivate(frame); }
        catch (Exception e) { Debug.LogException(e); }
      }
    }

    internal void UpdateView() {
      var frames = Game.Frames;
      SyncTransform(frames.Predicted, frames.PredictedPrevious, Game.InterpolationFactor);
      foreach (var component in components) {
        if (component == null || !component.IsActive || !component.enabled) continue;
        try { component.OnUpdateView(); }
        catch (Exception e) { Debug.LogException(e); }
      }
    }

    internal void Deactivate() {
      foreach (var component in components) {
        if (component == null || !component.IsActive) continue;
        try { component.OnDeactivate(); }
        catch (Exception e) { Debug.LogException(e); }
        component.Unbind();
      }
      EntityRef = EntityRef.None;
      Game = null;
    }

    void SyncTransform(Frame frame, Frame previous, float alpha) {
      if (frame == null || !frame.TryGet(EntityRef, out Transform3D pose)) return;
      Vector3 position = pose.Position.ToUnityVector3();
      Quaternion rotation = pose.Rotation.ToUnityQuaternion();
      if (previous != null && alpha < 1f && previous.TryGet(EntityRef, out Transform3D old)) {
        Vector3 from = old.Position.ToUnityVector3();
        if ((position - from).sqrMagnitude < TeleportDistance * TeleportDistance) {
          position = Vector3.Lerp(from, position, alpha);
          rotation = Quaternion.Slerp(old.Rotation.ToUnityQuaternion(), rotation, alpha);
        }
      }
      transform.SetPositionAndRotation(position, rotation);
    }
  }

  public abstract class QuantumEntityViewComponent : MonoBehaviour {
    QuantumEntityView view;
    public EntityRef EntityRef => view != null ? view.EntityRef : EntityRef.None;
    public QuantumGame Game => view != null ? view.Game : null;
    public Frame PredictedFrame => Game?.Frames.Predicted;
    public Frame PredictedPreviousFrame => Game?.Frames.PredictedPrevious;
    public Frame VerifiedFrame => Game?.Frames.Verified;
    /// <summary>True from OnActivate until OnDeactivate.</summary>
    public bool IsActive { get; private set; }

    public virtual void OnActivate(Frame frame) { }
    public virtual void OnDeactivate() { }
    /// <summary>
    /// Quantum's component also has OnInitialize and OnLateUpdateView; this stub calls neither.
    /// </summary>
    public virtual void OnUpdateView() { }

    internal virtual void Bind(QuantumEntityViewUpdater updater, QuantumEntityView owner) { view = owner; IsActive = true; }
    internal void Unbind() { IsActive = false; view = null; }
  }

  public abstract class QuantumEntityViewComponent<TContext> : QuantumEntityViewComponent where TContext : IQuantumViewContext {
    public TContext ViewContext { get; private set; }

    internal override void Bind(QuantumEntityViewUpdater updater, QuantumEntityView owner) {
      if (ViewContext == null) ViewContext = (TContext)updater.FindContext(typeof(TContext));
      base.Bind(updater, owner);
    }
  }

  /// <summary>
  /// Keeps one view per entity that has a View component: creates it from the EntityView asset's prefab, activates its
  /// components, updates them on each CallbackUpdateView and deactivates and destroys it when the entity or its View goes.
  /// </summary>
  public class QuantumEntityViewUpdater : MonoBehaviour {
    public Transform ViewParentTransform;
    readonly Dictionary<EntityRef, QuantumEntityView> views = new Dictionary<EntityRef, QuantumEntityView>();
    readonly List<IQuantumViewContext> contexts = new List<IQuantumViewContext>();
    readonly HashSet<EntityRef> seen = new HashSet<EntityRef>();
    readonly List<EntityRef> gone = new List<EntityRef>();
    QuantumGame observed;

    protected virtual void Awake() {
      QuantumCallback.Subscribe(this, (CallbackUpdateView c) => UpdateViews(c.Game));
      QuantumCallback.Subscribe(this, (CallbackGameDestroyed c) => { if (c.Game == observed) SetCurrentGame(null); });
    }

    protected virtual void OnDestroy() => QuantumCallback.UnsubscribeListener(this);

    /// <summary>Observes this game from now on; views of the previous game are removed. With none set, the first game that updates is observed.</summary>
    public void SetCurrentGame(QuantumGame game) {
      if (game == observed) return;
      RemoveAll();
      observed = game;
    }

    public void SetViewContext(IQuantumViewContext context) {
      if (context != null && !contexts.Contains(context)) contexts.Add(context);
    }

    public QuantumEntityView GetView(EntityRef entity) => views.TryGetValue(entity, out var view) ? view : null;

    internal IQuantumViewContext FindContext(Type type) {
      foreach (var context in contexts) if (type.IsInstanceOfType(context)) return context;
      for (Transform node = transform; node != null; node = node.parent)
        foreach (var behaviour in node.GetComponents<MonoBehaviour>())
          if (type.IsInstanceOfType(behaviour)) { contexts.Add((IQuantumViewContext)behaviour); return (IQuantumViewContext)behaviour; }
      foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
        if (type.IsInstanceOfType(behaviour)) { contexts.Add((IQuantumViewContext)behaviour); return (IQuantumViewContext)behaviour; }
      Debug.LogError($"No {type.Name} view context found for {name}; call SetViewContext.");
      return null;
    }

    protected virtual QuantumEntityView CreateEntityViewInstance(EntityView asset, Vector3? position = default, Quaternion? rotation = default) {
      var instance = Instantiate(asset.Prefab, position ?? Vector3.zero, rotation ?? Quaternion.identity, ViewParentTransform);
      var view = instance.GetComponent<QuantumEntityView>();
      if (view == null) { Debug.LogError($"View prefab {asset.Prefab.name} has no QuantumEntityView."); Destroy(instance); }
      return view;
    }

    protected virtual void DestroyEntityViewInstance(QuantumEntityView instance) => Destroy(instance.gameObject);

    void UpdateViews(QuantumGame game) {
      if (observed == null) observed = game;
      if (game != observed) return;
      var frame = game.Frames.Predicted;
      if (frame == null) return;
      seen.Clear();
      var filter = frame.Filter<View>();
      while (filter.Next(out var entity, out var link)) {
        if (!link.Current.IsValid) continue;
        if (views.TryGetValue(entity, out var existing)) {
          if (existing != null && existing.Asset.Equals(link.Current)) { seen.Add(entity); continue; }
          Remove(entity);
        }
        var asset = frame.FindAsset(link.Current);
        if (asset == null || asset.Prefab == null) continue;
        Vector3? position = null;
        Quaternion? rotation = null;
        if (frame.TryGet(entity, out Transform3D pose)) { position = pose.Position.ToUnityVector3(); rotation = pose.Rotation.ToUnityQuaternion(); }
        var view = CreateEntityViewInstance(asset, position, rotation);
        if (view == null) continue;
        views.Add(entity, view);
        seen.Add(entity);
        view.Activate(this, game, entity, link.Current, frame);
      }
      gone.Clear();
      foreach (var entity in views.Keys) if (!seen.Contains(entity)) gone.Add(entity);
      foreach (var entity in gone) Remove(entity);
      foreach (var view in views.Values) if (view != null) view.UpdateView();
    }

    void Remove(EntityRef entity) {
      var view = views[entity];
      views.Remove(entity);
      if (view == null) return;
      view.Deactivate();
      DestroyEntityViewInstance(view);
    }

    void RemoveAll() {
      gone.Clear();
      gone.AddRange(views.Keys);
      foreach (var entity in gone) Remove(entity);
    }
  }
}

// Stand-in for Unity's inspector and script attributes: plain markers, except DefaultExecutionOrder,
// whose order the player loop honours.
using System;

namespace UnityEngine {
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
  public class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
  [AttributeUsage(AttributeTargets.Field)]
  public class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
  [AttributeUsage(AttributeTargets.Field)]
  public class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
  [AttributeUsage(AttributeTargets.Field)]
  public class MinAttribute : Attribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
  [AttributeUsage(AttributeTargets.Field)]
  public class SerializeField : Attribute { }
  [AttributeUsage(AttributeTargets.Field)]
  public class HideInInspector : Attribute { }
  /// <summary>
  /// The line counts are dropped, while Unity keeps them in the attribute's minLines and maxLines
  /// fields.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
  [AttributeUsage(AttributeTargets.Field)]
  public class ColorUsageAttribute : Attribute { public ColorUsageAttribute(bool showAlpha) { } public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
  [AttributeUsage(AttributeTargets.Class)]
  public class DisallowMultipleComponent : Attribute { }
  [AttributeUsage(AttributeTargets.Class)]
  public class ExecuteAlways : Attribute { }
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class RequireComponent : Attribute { public readonly Type m_Type0, m_Type1; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; } }
  [AttributeUsage(AttributeTargets.Class)]
  public class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
  [AttributeUsage(AttributeTargets.Class)]
  public class CreateAssetMenuAttribute : Attribute { public string fileName; public string menuName; public int order; }
  [AttributeUsage(AttributeTargets.Class)]
  public class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
  public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
  [AttributeUsage(AttributeTargets.Method)]
  public class RuntimeInitializeOnLoadMethodAttribute : Attribute {
    public RuntimeInitializeLoadType loadType { get; }
    public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
    public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
  }
}

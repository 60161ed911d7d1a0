// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events {
  public delegate void UnityAction();
  public delegate void UnityAction<T0>(T0 arg0);
  public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

  [Serializable]
  public class UnityEvent {
    [NonSerialized] readonly List<UnityAction> m_Calls = new List<UnityAction>();
    public void AddListener(UnityAction call) => m_Calls.Add(call);
    public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
  }
}

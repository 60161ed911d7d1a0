// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent.
using System;

namespace UnityEngine.Events {
  public delegate void UnityAction();
  public delegate void UnityAction<T0>(T0 arg0);
  public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

  [Serializable]
  public class UnityEvent {
    // No listener is ever added, so Invoke calls nothing.
    public void Invoke() { }
  }
}

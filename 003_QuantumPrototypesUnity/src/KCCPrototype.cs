/*
 * Editor-side adapter that holds one settings asset reference; Convert builds a new simulation KCC
 * prototype and has the converter fill its Settings from it.
 */
using System;
using Quantum.Core;

namespace Quantum.Prototypes.Unity {
  [Serializable()]
  public class KCCPrototype : Quantum.QuantumUnityPrototypeAdapter<Quantum.Prototypes.KCCPrototype> {
    public AssetRef<KCCSettings> Settings;
    public override Prototypes.KCCPrototype Convert(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.KCCPrototype result = new Quantum.Prototypes.KCCPrototype();
      converter.Convert(this.Settings, out result.Settings);
      return result;
    }
  }
}

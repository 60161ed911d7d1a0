/*
 * Every frame, each loot item whose carrier is valid and has a transform is placed 0.55 above that
 * carrier and given the carrier's rotation.
 */
using Photon.Deterministic;

namespace Quantum
{
	public class HeistCarriedItems : SystemMainThread
	{
		public override unsafe void Update(Frame frame)
		{
			var loot = frame.Filter<HeistLoot, Transform3D>();
			while (loot.NextUnsafe(out _, out var item, out var transform))
			{
				if (item->Carrier.IsValid && frame.TryGet(item->Carrier, out Transform3D carrier))
				{
					transform->Position = carrier.Position + FPVector3.Up * HeistMath.F(550);
					transform->Rotation = carrier.Rotation;
				}
			}
		}
	}
}

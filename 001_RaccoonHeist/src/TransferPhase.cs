using Quantum;

namespace RaccoonHeist
{
    /// <summary>Seat transfer phases of HeistVehicle.TransferPhase, as HeistVehicles sets them.</summary>
    public static class TransferPhase
    {
        public const int Idle = 0, Entering = HeistVehicles.Entering, Exiting = HeistVehicles.Exiting;
    }
}

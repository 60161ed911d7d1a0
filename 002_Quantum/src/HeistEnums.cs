namespace Quantum
{
	public enum HeistRideKind
	{
		Skateboard = 0,
		Scooter = 1,
	}

	/// <summary>
	/// Ride trick ids as stored in HeistRide.Trick (HeistRides.cs). BoardSlide is the pop shuvit:
	/// the only trick whose finished rotation lets a grind start and keeps the deck reversed.
	/// </summary>
	public enum HeistRideTrick
	{
		BoardSlide = 3,
	}

	public enum HeistCarryMode
	{
		Mouth = 0,
		TwoPaws = 1,
		ParallelArms = 2,
		Overhead = 3,
	}

	public enum HeistContentCategory
	{
	}

	public enum HeistContentKind
	{
		QuantumPrototype = 1,
	}

	/// <summary>
	/// The client names three kinds differently: a gate is a route, a vending machine sells a
	/// weapon and a tactical station sells an upgrade.
	/// </summary>
	public enum HeistSupplyKind
	{
		Route = 0,
		Weapon = 1,
		Ammo = 2,
		Upgrade = 3,
		Armor = 4,
		Gate = Route,
		Vending = Weapon,
		Tactical = Upgrade,
	}

	/// <summary>
	/// None opens upward. Every opening that is not vertical slides along X: HorizontalLeft (the
	/// client's West) toward -X, East toward +X.
	/// </summary>
	public enum HeistGateOpening
	{
		None = 0,
		VerticalDown = 1,
		HorizontalLeft = 2,
		East = 3,
		West = HorizontalLeft,
	}

	/// <summary>HeistHorde.Phase, as HeistHordeSystem numbers it.</summary>
	public enum HeistHordePhase
	{
		Failed = HeistHordeSystem.GameOver,
	}

	/// <summary>The client's names for HeistHorde.Phase, compared with the int directly.</summary>
	public static class HeistPhase
	{
		public const int Preview = HeistHordeSystem.Preparing;
		public const int Wave = HeistHordeSystem.Fighting;
		public const int Shop = HeistHordeSystem.Intermission;
		public const int GameOver = HeistHordeSystem.GameOver;
	}

	/// <summary>HeistZombie.State, as HeistHordeSystem numbers it.</summary>
	public enum HeistZombieState
	{
		Dead = HeistHordeSystem.Dead,
	}

	/// <summary>A zombie launched by a car or a blast is knocked down.</summary>
	public static class ZombieState
	{
		public const int Impacted = HeistHordeSystem.KnockedDown;
	}

	/// <summary>HeistZombie.Kind: kind 2 is the special.</summary>
	public enum HeistZombieKind
	{
		Brute = 2,
	}

	public unsafe partial struct HeistZombie
	{
		public enum States
		{
			Dead = HeistHordeSystem.Dead,
			Eating = 7,
		}

		public enum Kinds
		{
			Boss = 2,
		}
	}

	/// <summary>The top upgrade level (HeistSurvival caps Upgrade at 3).</summary>
	public static class HeistSurvivalUpgrade
	{
		public const int Fire = 3;
	}

	/// <summary>The top armour level (HeistSurvival caps Armor at 2).</summary>
	public static class HeistArmor
	{
		public const int ThickFur = 2;
	}
}

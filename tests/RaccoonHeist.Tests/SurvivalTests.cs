/*
 * Checks how raccoons take damage, regenerate, go down, bleed out and get revived, and what they
 * can buy at supply stations. It also covers ammo drops and cheat commands. Most facts build a
 * HordeRun and advance it by frames (Step) or seconds (Seconds). Inputs are written into
 * run.Inputs before stepping, and survivor state is read through run.Survivor() pointers. Damage
 * is usually applied after the first four seconds, since
 * HurtRespectsGraceInvincibilityAndDownsAtZero shows that a hit during spawn grace changes
 * nothing. The last two theories skip the simulation and call HeistProgression.Purchase,
 * HeistSurvival.Price and HeistSurvival.CanPurchase on hand-built structs.
 */
using System.Linq;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    public unsafe class SurvivalTests
    {
        /// <summary>Aims raccoon 0 at a station box centred 2 m ahead at 1 m height.</summary>
        static HeistSupplyDefinition Station(HeistSupplyKind kind, int weapon = 0) => new HeistSupplyDefinition
        {
            Kind = kind, Weapon = weapon, FocusCenter = new FPVector3(0, 1, 2), FocusExtents = FPVector3.One * HeistMath.F(300),
        };

        /// <summary>
        /// Only raccoon 0's input changes. An origin at (0, 1, −1) looking along +Z runs straight
        /// through the station box centred at (0, 1, 2).
        /// </summary>
        static void HoldInteract(HordeRun run, bool held)
        {
            run.Inputs[0].AimOrigin = new FPVector3(0, 1, -1);
            run.Inputs[0].AimDirection = FPVector3.Forward;
            run.Inputs[0].Interact = held;
        }

        [Fact]
        public void HurtRaccoonRegeneratesAfterTheDelay()
        {
            using var run = new HordeRun();
            run.Seconds(4);
            // The first four seconds get past spawn grace, so the 30 damage lands: 100 − 30 = 70.
            HeistSurvival.Hurt(run.Frame, run.Raccoon(0), 30, FPVector3.Forward, run.Config);
            Assert.Equal(70, run.Survivor()->Health.AsInt);
            // One second short of RegenDelay, health must still be 70, so regeneration waits the
            // whole delay after the hit.
            run.Seconds(run.Config.RegenDelay - 1);
            Assert.Equal(70, run.Survivor()->Health.AsInt);
            // Half a second past the delay, health has climbed only partway, somewhere between 75
            // and 85. Two more seconds restore the full 100.
            run.Seconds(1 + FP._0_50);
            Assert.InRange(run.Survivor()->Health.AsFloat, 75f, 85f);
            run.Seconds(2);
            Assert.Equal(100, run.Survivor()->Health.AsInt);
        }

        [Fact]
        public void DownedRaccoonBleedsOutUnlessATeammateHoldsInteract()
        {
            // Two raccoons with a 2 s bleedout, so the elimination phase below finishes within
            // run.Config.Bleedout seconds.
            using var run = new HordeRun(2, config => config.Bleedout = 2);
            run.Seconds(4);
            var downed = run.Raccoon(1);
            // 500 damage is far more than 100 health, so raccoon 1 goes down and is marked Caught
            // instead of dying at once.
            HeistSurvival.Hurt(run.Frame, downed, 500, FPVector3.Forward, run.Config);
            Assert.True(run.Frame.Get<HeistRaccoon>(downed).Caught);
            // Raccoon 0 only holds Interact without aiming anywhere, and still becomes the reviver
            // of the downed teammate.
            run.Inputs[0].Interact = true;
            run.Seconds(1);
            Assert.Equal(downed, run.Survivor(0)->Reviving);
            Assert.True(run.Survivor(0)->Interacting);
            // After a second of reviving, Bleedout still reads 2, so the bleedout countdown does
            // not advance while a teammate revives.
            Assert.Equal(2, run.Survivor(1)->Bleedout.AsInt);
            // Letting go restarts the revive.
            run.Inputs[0].Interact = false;
            // A single released frame is enough to drop Revive back to 0.
            run.Step(1);
            Assert.Equal(0, run.Survivor(1)->Revive.AsInt);
            run.Inputs[0].Interact = true;
            // Holding for ReviveTime brings the teammate back at 100 health and clears Caught.
            run.Seconds(run.Config.ReviveTime);
            Assert.Equal(100, run.Survivor(1)->Health.AsInt);
            Assert.False(run.Frame.Get<HeistRaccoon>(downed).Caught);

            run.Inputs[0].Interact = false;
            // Downed again with nobody holding Interact, the 2 s bleedout runs out and the raccoon
            // is Eliminated.
            HeistSurvival.Hurt(run.Frame, downed, 500, FPVector3.Forward, run.Config);
            run.Seconds(run.Config.Bleedout);
            Assert.True(run.Survivor(1)->Eliminated);
            // A revive attempt on an eliminated raccoon never starts: Reviving stays invalid and
            // health stays 0.
            run.Inputs[0].Interact = true;
            run.Seconds(run.Config.ReviveTime);
            Assert.False(run.Survivor(0)->Reviving.IsValid);
            Assert.Equal(0, run.Survivor(1)->Health.AsInt);
        }

        [Fact]
        public void RoutePurchaseSpendsPointsAndOpensTheBarrier()
        {
            // One route priced 300 is opened by a Route station. Its barrier sits at z = 4 and is
            // configured to move 3 m down (OpenOffset) over OpenSeconds = 1.
            using var run = new HordeRun(setup: config =>
            {
                config.Routes = new[] { new HeistUnlockRoute { Price = 300 } };
                config.Barriers = new[] { new HeistRouteBarrierDefinition { Route = 0, Position = new FPVector3(0, 0, 4), Extents = FPVector3.One, OpenOffset = FPVector3.Down * 3, Rotation = FPQuaternion.Identity, OpenSeconds = 1 } };
                config.Supplies = new[] { Station(HeistSupplyKind.Route) };
            });
            HoldInteract(run, true);
            // 40 frames of holding Interact focus station 0 without buying yet. The raccoon still
            // has its starting 500 points.
            run.Step(40);
            Assert.Equal((0, 500), (run.Survivor()->Station, run.Survivor()->Points));
            // Ten more frames complete the purchase: 500 − 300 = 200 points, with LastReward
            // recording −300.
            run.Step(10);
            var round = run.Frame.GetSingleton<HeistHorde>();
            Assert.Equal((200, -300), (run.Survivor()->Points, run.Survivor()->LastReward));
            // Opening route 0 also raises the open regions so that HasRegions(round, 2) holds.
            Assert.True(HeistProgression.RouteOpen(round, 0));
            Assert.True(HeistProgression.HasRegions(round, 2));
            // After OpenSeconds the barrier's Progress reaches 1 and its Y moves from 0 by the −3
            // offset to −3.
            run.Seconds(1);
            var barriers = run.Frame.Filter<HeistRouteBarrier, Transform3D>();
            Assert.True(barriers.Next(out _, out var barrier, out var pose));
            Assert.Equal(1, barrier.Progress.AsInt);
            Assert.Equal(-3, pose.Position.Y.AsInt);
            // An open route is no longer offered.
            Assert.Equal(-1, run.Survivor()->Station);
        }

        /// <summary>
        /// Each supply kind is bought from a station offering weapon 2, and each row gives the
        /// price taken.
        /// </summary>
        [Theory]
        [InlineData(HeistSupplyKind.Weapon, 1500)]
        [InlineData(HeistSupplyKind.Ammo, 100)]
        [InlineData(HeistSupplyKind.Upgrade, 1500)]
        [InlineData(HeistSupplyKind.Armor, 1000)]
        public void StationSellsItsKindOncePerHold(HeistSupplyKind kind, int price)
        {
            // 5000 points afford every price here. An empty reserve makes ammo worth buying.
            using var run = new HordeRun(setup: config => config.Supplies = new[] { Station(kind, 2) });
            run.Survivor()->Points = 5000;
            run.Survivor()->Reserve = 0;
            HoldInteract(run, true);
            // 50 frames of holding is enough to focus and buy once. For a weapon this leaves 5000
            // − 1500 = 3500 points and LastReward −1500.
            run.Step(50);
            Assert.Equal((5000 - price, -price), (run.Survivor()->Points, run.Survivor()->LastReward));
            var survivor = *run.Survivor();
            switch (kind)
            {
                case HeistSupplyKind.Weapon:
                    // The bought weapon 2 goes into the paws with a 24-round magazine. Starting
                    // weapon 0 moves to the holster and is also recorded as PreviousWeapon, and
                    // WeaponPurchaseSequence counts 1.
                    Assert.Equal((2, 0, 0, 1, 24), (survivor.Weapon, survivor.HolsteredWeapon, survivor.PreviousWeapon, survivor.WeaponPurchaseSequence, survivor.Magazine));
                    break;
                // The ammo row ends with a reserve of 96 after starting from 0.
                case HeistSupplyKind.Ammo: Assert.Equal(96, survivor.Reserve); break;
                case HeistSupplyKind.Upgrade: Assert.Equal(1, survivor.Upgrade); break;
                // The first armour level lifts health from 100 to 150.
                default: Assert.Equal((1, 150), (survivor.Armor, survivor.Health.AsInt)); break;
            }
            // Still holding buys nothing more: the latch waits for a release.
            run.Survivor()->Reserve = 0;
            // The reserve is emptied again, so an ammo station would have a reason to sell. Yet
            // 120 more held frames spend nothing, and PurchaseLatched stays set.
            run.Step(120);
            Assert.Equal(5000 - price, run.Survivor()->Points);
            Assert.True(run.Survivor()->PurchaseLatched);
        }

        [Fact]
        public void AmmoDropRefillsOnlyARaccoonThatNeedsAmmo()
        {
            // A chance of 1 makes TryDrop always drop, and the drop lasts 2 s.
            using var run = new HordeRun(setup: config => { config.AmmoDropChance = 1; config.AmmoDropLifetime = 2; });
            // A reserve of 10 leaves room, so the drop near the raccoon is picked up on the next
            // frame.
            run.Survivor()->Reserve = 10;
            HeistAmmoDrops.TryDrop(run.Frame, run.Config, new FPVector3(0, 0, 1));
            run.Step(1);
            // Each of the AmmoDropMagazines magazines adds 8 rounds to the reserve of 10, and the
            // pickup removes the drop entity.
            Assert.Equal(10 + 8 * run.Config.AmmoDropMagazines, run.Survivor()->Reserve);
            Assert.Equal(0, run.Frame.ComponentCount<HeistAmmoDrop>());
            // With the reserve at 96 the raccoon needs nothing. The drop stays for one second,
            // then expires when its 2 s lifetime ends.
            run.Survivor()->Reserve = 96;
            HeistAmmoDrops.TryDrop(run.Frame, run.Config, new FPVector3(0, 0, 1));
            run.Seconds(1);
            Assert.Equal(1, run.Frame.ComponentCount<HeistAmmoDrop>());
            run.Seconds(1);
            Assert.Equal(0, run.Frame.ComponentCount<HeistAmmoDrop>());
        }

        [Fact]
        public void CheatCommandIsAppliedOncePerRequest()
        {
            using var run = new HordeRun();
            // Cheat commands are sent for the player that owns raccoon 0.
            var player = run.Frame.Get<HeistRaccoon>(run.Raccoon(0)).Player;
            // Two ScrapGrants take the starting 500 points to 2500. Primary 3 ends up in the paws
            // with a 36-round magazine, Secondary 1 in the holster, and Invincibility sets
            // Invincible.
            run.Game.SendCommand(player, new HeistCheatCommand { RequestId = 1, ScrapGrants = 2, Primary = 3, Secondary = 1, Invincibility = 1 });
            run.Step(1);
            var survivor = *run.Survivor();
            Assert.Equal((1, 2500, 3, 1, 36), (survivor.LastCheatRequest, survivor.Points, survivor.Weapon, survivor.HolsteredWeapon, survivor.Magazine));
            Assert.True(survivor.Invincible);
            // Reusing RequestId 1 matches LastCheatRequest, so this command is ignored and points
            // stay 2500.
            run.Game.SendCommand(player, new HeistCheatCommand { RequestId = 1, ScrapGrants = 1 });
            run.Step(1);
            Assert.Equal(2500, run.Survivor()->Points);
        }

        [Fact]
        public void HurtRespectsGraceInvincibilityAndDownsAtZero()
        {
            using var run = new HordeRun(2);
            var entity = run.Raccoon(0);
            // Spawn grace swallows damage entirely.
            HeistSurvival.Hurt(run.Frame, entity, 30, FPVector3.Forward, run.Config);
            // During spawn grace neither health nor DamageSequence moves.
            Assert.Equal((100, 0), (run.Survivor()->Health.AsInt, run.Survivor()->DamageSequence));
            run.Seconds(4);
            // Invincibility after grace keeps health at 100, but the hit still counts:
            // DamageSequence becomes 1 and the regeneration delay restarts at RegenDelay.
            run.Survivor()->Invincible = true;
            HeistSurvival.Hurt(run.Frame, entity, 30, FPVector3.Forward, run.Config);
            Assert.Equal((100, 1), (run.Survivor()->Health.AsInt, run.Survivor()->DamageSequence));
            Assert.Equal(run.Config.RegenDelay, run.Survivor()->RegenDelay);
            run.Survivor()->Invincible = false;
            run.Seconds(1);
            // One second later, without invincibility, 500 damage clamps health at 0. It starts
            // the full bleedout timer and marks the raccoon Caught, and HeistSurvival.CanAct then
            // reports false.
            HeistSurvival.Hurt(run.Frame, entity, 500, FPVector3.Forward, run.Config);
            Assert.Equal(0, run.Survivor()->Health.AsInt);
            Assert.Equal(run.Config.Bleedout, run.Survivor()->Bleedout);
            Assert.True(run.Frame.Get<HeistRaccoon>(entity).Caught);
            Assert.False(HeistSurvival.CanAct(run.Frame, entity));
            // The hurt event is read after the next step, and its latest entry carries Downed.
            run.Step(1);
            Assert.True(run.Raised<EventHeistSurvivorHurt>().Last().Downed);
        }

        /// <summary>
        /// Each row fails for one reason. Index −1 is too low and 3 is past the three routes. Route
        /// 0 is already open in its row. Route 1 lacks region 4, route 2 lacks flag 1, and 299 is
        /// one point short of 300.
        /// </summary>
        public static TheoryData<int, int, bool> RouteRefusals => new TheoryData<int, int, bool>
        {
            // route, points, already open
            { -1, 5000, false }, { 3, 5000, false }, { 0, 5000, true }, { 1, 5000, false }, { 2, 5000, false }, { 0, 299, false },
        };

        [Theory]
        [MemberData(nameof(RouteRefusals))]
        public void RoutePurchaseRefusesWithoutSpending(int route, int points, bool open)
        {
            // Route 1 needs region 4 and route 2 gate flag 1, neither of which the round has.
            var config = new HeistHordeConfig { Routes = new[] { new HeistUnlockRoute { Price = 300 }, new HeistUnlockRoute { Price = 300, RequiredRegions = 4 }, new HeistUnlockRoute { Price = 300, RequiredFlags = 1 } } };
            // One open region; when the row says the route is already open, bit 0 of
            // UnlockedRoutes is set.
            var round = new HeistHorde { OpenRegions = 1, UnlockedRoutes = open ? 1 : 0 };
            var survivor = new HeistSurvivor { Points = points };
            // A refused purchase leaves points, RewardSequence and UnlockSequence all untouched.
            Assert.False(HeistProgression.Purchase(ref round, ref survivor, config, route));
            Assert.Equal((points, 0, 0), (survivor.Points, survivor.RewardSequence, round.UnlockSequence));
        }

        /// <summary>
        /// Worked quotes. A station for unowned weapon 2 costs 1500. The weapon in the paws (1)
        /// costs 750 and sells only when its ammo is not full, and the holstered one (0) costs 100
        /// and is refused when full. Ammo costs 500 at upgrade 1, only when not full. Upgrade costs
        /// 3000 at level 1, and 6000 at level 3 is refused even with 9999 points. Armour costs
        /// 1000, 2000 and 3000 by level; level 2 is refused at 9999, and level 0 at 999 points.
        /// </summary>
        public static TheoryData<HeistSupplyKind, int, int, int, bool, int, int, bool> Prices => new TheoryData<HeistSupplyKind, int, int, int, bool, int, int, bool>
        {
            // kind, station weapon, upgrade, armor, full ammo, points -> price, can buy
            { HeistSupplyKind.Route, 0, 0, 0, true, 500, 300, true },
            { HeistSupplyKind.Weapon, 2, 0, 0, true, 5000, 1500, true },
            { HeistSupplyKind.Weapon, 1, 2, 0, true, 5000, 750, false },
            { HeistSupplyKind.Weapon, 1, 2, 0, false, 5000, 750, true },
            { HeistSupplyKind.Weapon, 0, 2, 0, true, 5000, 100, false },
            { HeistSupplyKind.Ammo, 0, 1, 0, false, 5000, 500, true },
            { HeistSupplyKind.Ammo, 0, 1, 0, true, 5000, 500, false },
            { HeistSupplyKind.Upgrade, 0, 1, 0, true, 5000, 3000, true },
            { HeistSupplyKind.Upgrade, 0, 3, 0, true, 9999, 6000, false },
            { HeistSupplyKind.Armor, 0, 0, 1, true, 5000, 2000, true },
            { HeistSupplyKind.Armor, 0, 0, 2, true, 9999, 3000, false },
            { HeistSupplyKind.Armor, 0, 0, 0, true, 999, 1000, false },
        };

        [Theory]
        [MemberData(nameof(Prices))]
        public void PriceAndCanPurchaseFollowTheSurvivor(HeistSupplyKind kind, int weapon, int upgrade, int armor, bool full, int points, int price, bool can)
        {
            // Door Knocker (1) in the paws, Pocket Ace (0) holstered and full, vehicle ammo full.
            var config = new HeistHordeConfig { Routes = new[] { new HeistUnlockRoute { Price = 300 } } };
            // The full flag fills or empties both the reserve of the weapon in the paws (42) and
            // the holstered magazine (8). Vehicle ammo is always at the configured maximum.
            var survivor = new HeistSurvivor
            {
                Weapon = 1, Magazine = 6, Reserve = full ? 42 : 0, Upgrade = upgrade, Armor = armor, Points = points,
                HolsteredWeapon = 0, HolsteredMagazine = full ? 8 : 0, HolsteredReserve = 96,
                VehicleMagazine = config.MagazineSize, VehicleReserve = config.ReserveAmmo,
            };
            var supply = new HeistSupplyDefinition { Kind = kind, Weapon = weapon };
            Assert.Equal(price, HeistSurvival.Price(supply, survivor, config));
            Assert.Equal(can, HeistSurvival.CanPurchase(supply, survivor, config));
        }
    }
}

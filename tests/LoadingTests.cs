/*
 * Checks how the mod loads a cylinder or break action when a round reaches its trigger. A bundle
 * fills the free chambers after fired casings are thrown out, and a refused load leaves everything
 * in the hand. A loose pouch round fills every free chamber under a cooldown. Settings change
 * bundle sizes, haptics and logging. Tests set chambers with Host.Seat and read them back with
 * Seated.
 */
using System.Linq;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using UnityEngine;
using Xunit;

namespace Speedloader.Tests
{
    public class LoadingTests : ModTest
    {
        [Fact]
        public void BundleLoadsTheCylinderAfterThrowingOutFiredCasings()
        {
            var cylinder = Host.Revolver("Revolver", ".38", 6);
            // Chambers 0 and 1 hold fired casings and chamber 2 a live round, which leaves five
            // chambers for a bundle of six.
            var fired = new[] { Host.Seat(cylinder, 0, fired: true), Host.Seat(cylinder, 1, fired: true) };
            var live = Host.Seat(cylinder, 2, fired: false);
            var round = Bundle(".38", cylinder);
            var copies = Copies(round);
            var hand = round.grabbable.PrimaryGrabber;
            int buzzes = Buzzes;

            cylinder.LoadingTriggerEntered(round, round.GetComponent<Collider>());

            Assert.All(fired, casing => Assert.Null(casing.transform.parent));
            // The casings drop out of the cylinder. The round fills chamber 0, and copies 0 to 3
            // fill chambers 1, 3, 4 and 5 around the live round in 2, so copy 4 has no chamber
            // left.
            Assert.Equal(new[] { round, copies[0], live, copies[1], copies[2], copies[3] }, Seated(cylinder));
            // The leftover copy is destroyed, and a destroyed object compares equal to null.
            Assert.True(copies[4] == null);
            // The hand lets go of the loaded round, exactly one buzz is added and the clip is
            // removed.
            Assert.Null(hand.GrabbedTarget);
            Assert.Equal(buzzes + 1, Buzzes);
            Assert.Empty(SpeedloaderMod.ActiveClips);
        }

        [Theory]
        [InlineData("full")]
        [InlineData("locked")]
        [InlineData("calibre")]
        [InlineData("barrels locked")]
        public void RefusedBundleStaysInTheHand(string refusal)
        {
            // Each case blocks loading in its own way: a full cylinder of six live rounds, a
            // locked cylinder, a .44 cylinder offered a .38 bundle, or locked shotgun barrels.
            ChamberedAmmo gun = refusal == "barrels locked" ? Host.BreakAction("DoubleBarrel") : Host.Revolver("Revolver", refusal == "calibre" ? ".44" : ".38", 6);
            if (refusal == "full") Enumerable.Range(0, 6).ToList().ForEach(i => Host.Seat(gun, i, fired: false));
            if (refusal == "locked") ((RevolverAmmo)gun).isCylinderLocked = true;
            // Only the "barrels locked" case builds a break action, so only that case locks
            // barrels.
            if (gun is BreakActionAmmo barrels) barrels.breakActionManager.barrelLocked = true;
            var before = Seated(gun);
            var round = Bundle(gun is BreakActionAmmo ? "12ga" : ".38");
            var hand = round.grabbable.PrimaryGrabber;

            if (gun is BreakActionAmmo shotgun) shotgun.LoadingTriggerEntered(round, null);
            else ((RevolverAmmo)gun).LoadingTriggerEntered(round, null);

            // A refusal changes no chamber, leaves the round in the same hand and keeps every copy
            // in its clip.
            Assert.Equal(before, Seated(gun));
            Assert.Same(round.grabbable, hand.GrabbedTarget);
            Assert.All(Copies(round), copy => Assert.Contains(copy, SpeedloaderMod.ActiveClips[round.GetInstanceID()].extras));
        }

        [Theory]
        [InlineData("Revolver")]
        [InlineData("DoubleBarrel")]
        public void BundleHandedToTheOtherHandLeavesTheGunInTheFirst(string gunName)
        {
            ChamberedAmmo gun = gunName == "Revolver" ? Host.Revolver(gunName, ".38", 6) : Host.BreakAction(gunName);
            var gunGrip = gun.GetComponentInParent<HVRGrabbable>();
            var round = Bundle(gun.caliber);
            var left = round.grabbable.PrimaryGrabber;
            // The bundle passes from the left hand to the right hand, and the left hand then takes
            // the gun's grabbable.
            var right = Host.Hand("RightHand", round);
            left.GrabbedTarget = gunGrip;
            Host.Frame();

            if (gun is RevolverAmmo cylinder) cylinder.LoadingTriggerEntered(round, null);
            else ((BreakActionAmmo)gun).LoadingTriggerEntered(round, null);

            // Loading must release only the hand holding the bundle now, not the hand that first
            // grabbed it.
            Assert.Same(round, Seated(gun)[0]);
            Assert.Null(right.GrabbedTarget);
            Assert.Same(gunGrip, left.GrabbedTarget);
        }

        [Fact]
        public void BundleOfShellsLoadsBothBarrels()
        {
            var barrels = Host.BreakAction("DoubleBarrel");
            // Both barrels hold fired shells; the two-shell bundle replaces them and both chambers
            // come back unfired.
            Host.Seat(barrels, 0, fired: true);
            Host.Seat(barrels, 1, fired: true);
            var round = Bundle("12ga", barrels);
            var copy = Copies(round).Single();

            barrels.LoadingTriggerEntered(round, null);

            Assert.Equal(new[] { round, copy }, Seated(barrels));
            Assert.All(Enumerable.Range(0, 2), i => Assert.False(barrels.chamberDataArray[i].isFired));
        }

        [Fact]
        public void LoosePouchRoundFillsEveryFreeChamberOncePerQuarterSecond()
        {
            var cylinder = Host.Revolver("Revolver", ".38", 6);
            // The cylinder is held with chambers 0 and 1 live and chamber 2 fired, so chambers 2
            // to 5 are free.
            Host.Hand("RightHand", cylinder);
            Host.Seat(cylinder, 0, fired: false);
            Host.Seat(cylinder, 1, fired: false);
            Host.Seat(cylinder, 2, fired: true);
            var round = Host.Round(".38");
            Host.Frame();

            cylinder.LoadingTriggerEntered(round, null);

            // The loose round replaces the fired shell in chamber 2, and the other free chambers
            // are marked loaded and unfired as well, all for a single buzz.
            Assert.Same(round, Seated(cylinder)[2]);
            Assert.All(Enumerable.Range(0, 6), i => Assert.True(cylinder.chamberDataArray[i].isLoaded && !cylinder.chamberDataArray[i].isFired));
            Assert.Equal(1, Buzzes);

            var barrels = Host.BreakAction("DoubleBarrel");
            // A second load straight away, even into another gun, is ignored. After Frame(0.3f),
            // past a quarter second, one shell fills both barrels, and that load restarts the
            // cooldown, so the spare revolver right after gets nothing.
            barrels.LoadingTriggerEntered(Host.Round("12ga"), null);
            Assert.All(Seated(barrels), Assert.Null);
            Host.Frame(0.3f);
            barrels.LoadingTriggerEntered(Host.Round("12ga"), null);
            Assert.All(Seated(barrels), Assert.NotNull);
            var spare = Host.Revolver("Spare", ".38", 6);
            spare.LoadingTriggerEntered(Host.Round(".38"), null);
            Assert.All(Seated(spare), Assert.Null);
        }

        [Theory]
        [InlineData(4, 3, 4, 3)]
        [InlineData(0, 0, 6, 2)]
        public void SettingsFileSetsTheBundleCounts(int revolverSetting, int shotgunSetting, int revolverBundle, int shellBundle)
        {
            // Settings of 4 and 3 give three copies and two copies; settings of 0 and 0 fall back
            // to the defaults of six and two, which give five copies and one.
            StartWithSettings($"RevolverBundleCount = {revolverSetting}\nShotgunBundleCount = {shotgunSetting}\n");

            var round = Bundle(".38");
            // The frame between the two bundles keeps the second grab out of the first grab's
            // cooldown.
            Host.Frame(1f);
            var shell = Bundle("12ga");

            Assert.Equal(revolverBundle - 1, Copies(round).Length);
            Assert.Equal(shellBundle - 1, Copies(shell).Length);
        }

        [Fact]
        public void HapticsOffSilencesEveryBuzz()
        {
            StartWithSettings("HapticsFeedback = false\n");
            var cylinder = Host.Revolver("Revolver", ".38", 6);
            var round = Bundle(".38", cylinder);
            cylinder.LoadingTriggerEntered(round, null);
            // Both the bundle load and the loose-round load still fill the last chamber, yet
            // neither one buzzes.
            Host.Frame(1f);
            var spare = Host.Revolver("Spare", ".38", 6);
            Host.Hand("OtherHand", spare);
            spare.LoadingTriggerEntered(Host.Round(".38"), null);

            Assert.NotNull(Seated(cylinder)[5]);
            Assert.NotNull(Seated(spare)[5]);
            Assert.Equal(0, Buzzes);
        }

        [Fact]
        public void DebugLoggingOffLeavesOnlyErrors()
        {
            StartWithSettings("DebugLogging = false\n");
            var cylinder = Host.Revolver("Revolver", ".38", 6);
            // Cutting a six-chamber cylinder down to two chamber positions makes the bundle load
            // hit logged errors; with debug logging off, the test expects exactly four mod lines,
            // all of them errors.
            cylinder.chamberPositions = new[] { cylinder.chamberPositions[0], cylinder.chamberPositions[1] };
            var round = Bundle(".38", cylinder);

            cylinder.LoadingTriggerEntered(round, null);

            // Only lines carrying the mod's tag are counted, so other host output does not affect
            // the count.
            var lines = Log.ToString().Split('\n').Where(line => line.Contains("[Speedloader")).ToArray();
            Assert.Equal(4, lines.Length);
            Assert.All(lines, line => Assert.StartsWith("[ERROR]", line));
        }
    }
}

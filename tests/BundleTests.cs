/*
 * Runs the mod in the test host and checks bundling. A pouch round that a hand grabs gains inert
 * copies of itself arranged around it, with their number and layout set by the gun in hand or by
 * the settings. The copies are kept up frame by frame, dropped when the round dies or the scene
 * changes, and all seated at once when the bundle or any of its copies reaches a cylinder. Each
 * test builds its scene through the ModTest helpers, then checks the mod's static state, the log
 * and the buzz count.
 */
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons.Guns;
using UnityEngine;
using Xunit;

namespace Speedloader.Tests
{
    public class BundleTests : ModTest
    {
        [Fact]
        public void HostLoadsTheModWithItsEntriesAndPatches()
        {
            Assert.IsType<SpeedloaderMod>(Host.Mod);
            // The tuple holds the four settings' values when no settings file is given: six-round
            // revolver bundles, two-shell shotgun bundles, haptics on and debug logging on.
            Assert.Equal((6, 2, true, true), (SpeedloaderMod.RevolverBundleCount.Value, SpeedloaderMod.ShotgunBundleCount.Value,
                SpeedloaderMod.HapticsFeedback.Value, SpeedloaderMod.DebugLogging.Value));
            foreach (var type in new[] { typeof(AmmoBagMagazine), typeof(RevolverAmmo), typeof(BreakActionAmmo) })
            {
                // AmmoBagMagazine is checked on Update and the two ammo types on
                // LoadingTriggerEntered; each must carry exactly one prefix, owned by the mod's
                // own Harmony instance, so a second registration fails here.
                var patches = Harmony.GetPatchInfo(AccessTools.Method(type, type == typeof(AmmoBagMagazine) ? "Update" : "LoadingTriggerEntered"));
                Assert.Equal(Host.Mod.HarmonyInstance.Id, Assert.Single(patches.Prefixes).owner);
            }
            // Update alone also takes exactly one postfix.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(AmmoBagMagazine), "Update")).Postfixes);
            Assert.Contains("[Speedloader v1.0.0]", Log.ToString());
        }

        [Fact]
        public void PouchRoundBundlesToTheHeldCylinderOnItsCircle()
        {
            var round = Bundle(".38", Host.Revolver("FiveShot", ".38", 5, spacing: 0.015f));

            var copies = Copies(round);
            Assert.Equal(4, copies.Length);
            // Neighbouring rounds a spacing s apart are chords of a circle through n points, so r
            // = s / (2 sin(π/n)); with s = 0.015 and n = 5 this gives 0.015 / (2 × 0.5878) ≈
            // 0.01276.
            float radius = 0.015f / (2f * Mathf.Sin(Mathf.PI / 5));
            Assert.Equal(0.01276f, radius, 5);
            foreach (var copy in copies)
            {
                // The circle is centred at (-r, 0, 0) so that the held round at the origin lies on
                // it; every copy must sit exactly r from that centre.
                Assert.Equal(radius, Vector3.Distance(copy.transform.localPosition, new Vector3(-radius, 0, 0)), 5);
                // Copies must be inert: not grabbable, kinematic, and with every collider off,
                // inactive children included.
                Assert.False(copy.grabbable.enabled);
                Assert.True(copy.thisRb.isKinematic);
                Assert.All(copy.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            }
            // Making the bundle costs exactly one buzz.
            Assert.Equal(1, Buzzes);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RevolverRoundWithoutItsGunTakesRevolverBundleCount(bool otherCalibreInHand)
        {
            var round = Bundle(".38", otherCalibreInHand ? Host.Revolver("FiveShot", ".44", 5) : null);

            // Whether no gun is held or the held cylinder takes another calibre, the revolver
            // default of six rounds applies, which gives five copies.
            Assert.Equal(5, Copies(round).Length);
        }

        [Theory]
        [InlineData("break", 1, 0.03f)]
        [InlineData("none", 1, 0.022f)]
        [InlineData("drum", 5, -0.0125f)]
        public void ShellBundleFollowsTheShotgunInHand(string gun, int copies, float firstCopyX)
        {
            // Only the double barrel and the 12ga drum count as the shotgun in hand; with nothing
            // held, the shotgun default of two shells gives one copy.
            Component held = gun == "break" ? Host.BreakAction("DoubleBarrel", spacing: 0.03f)
                : gun == "drum" ? Host.Revolver("Drum", "12ga", 8, spacing: 0.025f) : null;

            var round = Bundle("12ga", held);

            Assert.Equal(copies, Copies(round).Length);
            // The break action's single copy sits one barrel spacing along x. The 8-chamber drum
            // still yields five copies, and -0.0125 matches a circle of six rounds at spacing
            // 0.025: r = 0.025 / (2 sin 30°) = 0.025, and the first copy at 60° lies at -0.025 +
            // 0.025 × cos 60°.
            Assert.Equal(firstCopyX, Copies(round)[0].transform.localPosition.x, 4);
        }

        [Fact]
        public void OneBundleAGrabAndNoneWithinTheCooldownOrForABundledRound()
        {
            var hand = Host.Hand("LeftHand");
            var round = Host.Round(".38");
            // Grabbing bundles the round; its copies are kept to compare after the later re-grab.
            Host.Grab(hand, round);
            var copies = Copies(round);

            var second = Host.Round(".38");
            // The same hand switching to a second round on the next frame falls inside the
            // cooldown, so that round gets no children.
            hand.GrabbedTarget = second.grabbable;
            Host.Frame();
            Assert.Equal(0, second.transform.childCount);

            // Clearing hasBeenGrabbed and running a frame 1f later lets the grab count again. The
            // round already heads a bundle, so the same copies must remain and none may be added.
            round.ammoBagMagazine.hasBeenGrabbed = false;
            Host.Frame(1f);
            Host.Grab(hand, round);
            Assert.Equal(copies, Copies(round));
        }

        [Fact]
        public void UpkeepFreesPulledCopiesKeepsTheRestInertAndForgetsDestroyedBundles()
        {
            var round = Bundle(".38");
            var copies = Copies(round);

            // Unparenting copy 0 stands for pulling it out of the bundle; re-enabling copy 1's
            // collider checks that upkeep turns it off again.
            copies[0].transform.SetParent(null);
            copies[1].GetComponent<Collider>().enabled = true;
            Host.Frame();

            // After one frame the pulled copy is gone from both the id set and the clip's extras.
            Assert.DoesNotContain(copies[0].GetInstanceID(), SpeedloaderMod.BundledExtraIds);
            Assert.DoesNotContain(copies[0], SpeedloaderMod.ActiveClips[round.GetInstanceID()].extras);
            Assert.False(copies[1].GetComponent<Collider>().enabled);

            // Destroy is immediate in the stub, so the next frame's upkeep finds the round dead
            // and drops its clip.
            Object.Destroy(round.gameObject);
            Host.Frame();
            Assert.Empty(SpeedloaderMod.ActiveClips);
        }

        [Fact]
        public void BundleLearnsTheHandThatHoldsIt()
        {
            var pull = new GameObject("ForceGrabber").AddComponent<HVRGrabberBase>();
            var hand = Host.Hand("LeftHand");
            var round = Host.Round(".38");
            // The force grabber already holds the round when the hand grabs it, so the clip
            // records no hand yet.
            pull.GrabbedTarget = round.grabbable;
            Host.Grab(hand, round);
            var clip = SpeedloaderMod.ActiveClips[round.GetInstanceID()];
            Assert.Null(clip.handGrabber);

            // Once the force grabber lets go, one frame is enough for the clip to record the hand.
            pull.ForceRelease();
            Host.Frame();

            Assert.Same(hand, clip.handGrabber);
        }

        [Fact]
        public void SceneChangeForgetsBundlesAndResetsBothTimers()
        {
            var cylinder = Host.Revolver("Revolver", ".38", 6);
            // The loose-round load starts the loading cooldown and Bundle starts the grab
            // cooldown. The scene load must clear both, which the grab and the load straight after
            // it check.
            cylinder.LoadingTriggerEntered(Host.Round(".38"), null);
            Bundle(".38");

            Host.Mod.OnSceneWasLoaded(2, "Range2");
            Assert.Empty(SpeedloaderMod.ActiveClips);
            Assert.Empty(SpeedloaderMod.BundledExtraIds);

            var round = Host.Round(".38");
            // A grab straight after the scene load still gets a full bundle of five copies.
            Host.Hand("OtherHand").GrabbedTarget = round.grabbable;
            Host.Frame();
            Assert.Equal(5, Copies(round).Length);
            var barrels = Host.BreakAction("DoubleBarrel");
            barrels.LoadingTriggerEntered(Host.Round("12ga"), null);
            Assert.All(Seated(barrels), Assert.NotNull);
        }

        [Fact]
        public void HandHeldSingleRoundLoadsTheGamesWay()
        {
            var cylinder = Host.Revolver("Revolver", ".38", 6);
            // inPouch: false gives a round not taken from the pouch, so the game's own loading
            // runs and seats only that round.
            var round = Host.Round(".38", inPouch: false);
            Host.Hand("LeftHand", round);

            cylinder.LoadingTriggerEntered(round, null);

            Assert.Equal(new[] { round }, Seated(cylinder).Where(b => b != null));
        }

        [Fact]
        public void CopyTouchingTheTriggerLoadsItsWholeBundle()
        {
            var cylinder = Host.Revolver("Revolver", ".38", 6);
            var round = Bundle(".38", cylinder);
            var copies = Copies(round);

            // The trigger fires with a copy and its collider, not the held round, yet all six
            // rounds are seated in order with the held round first.
            cylinder.LoadingTriggerEntered(copies[2], copies[2].GetComponent<Collider>());

            Assert.Equal(copies.Prepend(round), Seated(cylinder));
        }
    }
}

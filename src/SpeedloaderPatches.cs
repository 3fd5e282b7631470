/*
 * Harmony patches that build a multi-round clip when a bag round is first grabbed, and send rounds
 * entering a revolver or break-action loading trigger to bulk reload routines in SpeedloaderMod. A
 * prefix and postfix pair on AmmoBagMagazine.Update finds the single Update in which
 * hasBeenGrabbed turns true. The trigger prefixes return false to skip the game's own loading, or
 * true to let it run. Shared state lives in SpeedloaderMod: ActiveClips is keyed by the instance
 * ID of a clip's lead round, BundledExtraIds holds the clip's other rounds, and two timestamps act
 * as cooldowns.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using HarmonyLib;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Core;

namespace Speedloader
{
    // ============================================================================
    // КЛАСС ПАТЧЕЙ ДЛЯ УНИВЕРСАЛЬНОЙ ОБРАБОТКИ ПАТРОНОВ И КЛИПОВ
    // ============================================================================
    public static class SpeedloaderPatches
    {
        /// <summary>
        /// Records the grab flag before Update runs; Harmony hands this __state value to the
        /// postfix below.
        /// </summary>
        [HarmonyPatch(typeof(AmmoBagMagazine), "Update")]
        [HarmonyPrefix]
        public static void OnBagMagPrefix(AmmoBagMagazine __instance, out bool __state)
        {
            __state = __instance != null && __instance.hasBeenGrabbed;
        }

        [HarmonyPatch(typeof(AmmoBagMagazine), "Update")]
        [HarmonyPostfix]
        public static void OnBagMagPostfix(AmmoBagMagazine __instance, bool __state)
        {
            // Continues only when this Update changed hasBeenGrabbed from false to true, so each
            // grab builds at most one clip.
            if (__instance == null || __state || !__instance.hasBeenGrabbed) return;

            // Cooldown of 0.4 seconds after the last clip creation: if the last clip was made at
            // 10.0 and it is now 10.3, nothing happens.
            if (Time.time - SpeedloaderMod.LastPouchGrabTime < 0.4f) return;

            var rev = __instance.GetComponent<RevolverBullet>();
            if (rev == null) return;

            int id = rev.GetInstanceID();
            // A round that is already a clip's lead or one of its bundled extras must not spawn a
            // clip of its own.
            if (SpeedloaderMod.BundledExtraIds.Contains(id) || SpeedloaderMod.ActiveClips.ContainsKey(id)) return;

            // Stays null when there is no primary grabber or it is not a hand grabber; CreateClip
            // receives whatever results.
            HVRHandGrabber grabberToUse = null;
            if (rev.grabbable != null && rev.grabbable.PrimaryGrabber != null)
            {
                grabberToUse = rev.grabbable.PrimaryGrabber.TryCast<HVRHandGrabber>();
            }

            // Gives the clip size and, through out parameters, the shotgun flag and the caliber
            // label used in the log.
            int count = SpeedloaderMod.DetermineTargetCount(rev, out bool isShotgun, out string caliberType);
            SpeedloaderMod.LastPouchGrabTime = Time.time;
            SpeedloaderMod.Log($"[Speedloader] Взят патрон '{rev.name}' ({caliberType}) -> создаем клип на {count} шт.");
            SpeedloaderMod.CreateClip(rev, count, isShotgun, grabberToUse);
        }

        [HarmonyPatch(typeof(RevolverAmmo), "LoadingTriggerEntered")]
        [HarmonyPrefix]
        public static bool OnRevolverTriggerEntered(
            RevolverAmmo __instance,
            RevolverBullet revBullet,
            Collider other
        )
        {
            if (__instance == null || revBullet == null) return true;

            // With the cylinder locked, the entry is swallowed and nothing loads.
            if (__instance.isCylinderLocked)
            {
                return false;
            }

            string reqCal = (__instance.caliber ?? "").ToLowerInvariant();
            string bulletCal = (revBullet.caliber ?? "").ToLowerInvariant();
            // Calibers are compared in lowercase, and any two that both contain "12" count as a
            // match, so "12ga" and "12 gauge slug" pair up; any other mismatch goes back to the
            // game.
            bool isReqShotgun = reqCal.Contains("12");
            bool isBulletShotgun = bulletCal.Contains("12");

            if (!string.Equals(reqCal, bulletCal, StringComparison.OrdinalIgnoreCase) && !(isReqShotgun && isBulletShotgun))
            {
                return true;
            }

            int id = revBullet.GetInstanceID();
            RevolverBullet bundledRev = revBullet;

            // Если патрон из клипа, мы ловим коллайдер от дочернего патрона, берем родителя
            if (!SpeedloaderMod.ActiveClips.ContainsKey(id))
            {
                // A clip's child round may be the one that touches the trigger, so its parent is
                // checked for an active clip.
                if (revBullet.transform.parent != null)
                {
                    var parentRev = revBullet.transform.parent.GetComponent<RevolverBullet>();
                    if (parentRev != null && SpeedloaderMod.ActiveClips.ContainsKey(parentRev.GetInstanceID()))
                    {
                        bundledRev = parentRev;
                    }
                }
            }

            // Это связанный патрон, вошел из клипа
            if (SpeedloaderMod.ActiveClips.TryGetValue(bundledRev.GetInstanceID(), out var clip))
            {
                // The clip is removed only when the reload succeeds, so a failed attempt leaves it
                // usable for a later entry; the game's handler is skipped either way.
                bool success = SpeedloaderMod.ExecuteSpeedloaderReload(__instance, bundledRev, clip);
                if (success)
                {
                    SpeedloaderMod.ActiveClips.Remove(bundledRev.GetInstanceID());
                }
                return false;
            }
            else if (SpeedloaderMod.BundledExtraIds.Contains(revBullet.GetInstanceID()))
            {
                return false;
            }

            // A loose round held in a hand loads through the game's normal path.
            bool isHeldByHand = revBullet.grabbable != null && (revBullet.grabbable.IsHandGrabbed || revBullet.grabbable.PrimaryGrabber != null);
            if (isHeldByHand)
            {
                return true;
            }

            // A round that is not held goes to a direct pouch reload, limited to one every 0.25
            // seconds: with a last reload at 5.0 and now at 5.2 it is skipped, yet false is still
            // returned.
            if (Time.time - SpeedloaderMod.LastDirectPouchReloadTime > 0.25f)
            {
                SpeedloaderMod.LastDirectPouchReloadTime = Time.time;
                SpeedloaderMod.ExecuteDirectPouchReloadRevolver(__instance, revBullet);
            }
            return false;
        }

        /// <summary>
        /// Mirrors the revolver prefix for break-action guns; when breakActionManager is null, the
        /// barrel counts as unlocked.
        /// </summary>
        [HarmonyPatch(typeof(BreakActionAmmo), "LoadingTriggerEntered")]
        [HarmonyPrefix]
        public static bool OnBreakActionTriggerEntered(
            BreakActionAmmo __instance,
            RevolverBullet revBullet,
            Collider other
        )
        {
            if (__instance == null || revBullet == null) return true;

            if (__instance.breakActionManager != null && __instance.breakActionManager.IsBarrelLocked())
            {
                return false;
            }

            string reqCal = (__instance.caliber ?? "").ToLowerInvariant();
            string bulletCal = (revBullet.caliber ?? "").ToLowerInvariant();
            bool isReqShotgun = reqCal.Contains("12");
            bool isBulletShotgun = bulletCal.Contains("12");

            if (!string.Equals(reqCal, bulletCal, StringComparison.OrdinalIgnoreCase) && !(isReqShotgun && isBulletShotgun))
            {
                return true;
            }

            int id = revBullet.GetInstanceID();
            RevolverBullet bundledRev = revBullet;

            // Если патрон из клипа, мы ловим коллайдер от дочернего патрона, берем родителя
            if (!SpeedloaderMod.ActiveClips.ContainsKey(id))
            {
                if (revBullet.transform.parent != null)
                {
                    var parentRev = revBullet.transform.parent.GetComponent<RevolverBullet>();
                    if (parentRev != null && SpeedloaderMod.ActiveClips.ContainsKey(parentRev.GetInstanceID()))
                    {
                        bundledRev = parentRev;
                    }
                }
            }

            if (SpeedloaderMod.ActiveClips.TryGetValue(bundledRev.GetInstanceID(), out var clip))
            {
                // Uses the shotgun reload routine, with the same rule of removing the clip only on
                // success.
                bool success = SpeedloaderMod.ExecuteShotgunReload(__instance, bundledRev, clip);
                if (success)
                {
                    SpeedloaderMod.ActiveClips.Remove(bundledRev.GetInstanceID());
                }
                return false;
            }
            else if (SpeedloaderMod.BundledExtraIds.Contains(revBullet.GetInstanceID()))
            {
                return false;
            }

            bool isHeldByHand = revBullet.grabbable != null && (revBullet.grabbable.IsHandGrabbed || revBullet.grabbable.PrimaryGrabber != null);
            if (isHeldByHand)
            {
                return true;
            }
            // Shares the revolver's timestamp, so direct pouch reloads on both weapon types count
            // against a single 0.25 second window.
            if (Time.time - SpeedloaderMod.LastDirectPouchReloadTime > 0.25f)
            {
                SpeedloaderMod.LastDirectPouchReloadTime = Time.time;
                SpeedloaderMod.ExecuteDirectPouchReloadShotgun(__instance, revBullet);
            }
            return false;
        }




    }
}

/*
 * Turns one picked-up round or shell into a bundle of several rounds and loads them into a gun's
 * free chambers in one action. CreateClip clones the held round and parents the clones to it in a
 * row or a ring. It freezes them with KeepBundledState and records the group in ActiveClips, keyed
 * by the primary round's instance ID, with each clone's ID added to BundledExtraIds. OnUpdate
 * keeps bundled clones frozen every frame and drops those that were detached or destroyed, and
 * OnSceneWasLoaded clears all tracking. The reload methods eject fired casings, list free
 * chambers, re-enable the rounds and load them one per chamber, then strip their grab and magazine
 * components. DetermineTargetCount and the IsPlayerHolding helpers choose the bundle size and
 * shape by scanning the scene for what the player holds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons.Guns;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

[assembly: MelonInfo(typeof(Speedloader.SpeedloaderMod), "Speedloader", "1.0.0", "Speedloader")]

#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8618, IL2CPPMethodCalls

namespace Speedloader
{
    /// <summary>
    /// All state lives in static members, so it is shared process-wide and is reset only by
    /// OnSceneWasLoaded; the mod instance supplies MelonLoader's lifecycle callbacks and nothing
    /// else.
    /// </summary>
    public class SpeedloaderMod : MelonMod
    {
        // Хранилище активных групп патронов на полу
        internal static readonly Dictionary<int, ClipData> ActiveClips = new Dictionary<int, ClipData>();

        // Хранилище частей связок в подсумках, которые ЕЩЕ не попали в барабан
        internal static readonly HashSet<int> BundledExtraIds = new HashSet<int>();

        // Временная метка последнего клипа из подсумка: новый клип не создаётся в течение 0.4 с после него
        internal static float LastPouchGrabTime = -10f;

        // Временная метка для блокировки повторного срабатывания перезарядки из подсумка (во избежание мгновенной выгрузки патронов подряд)
        internal static float LastDirectPouchReloadTime = -10f;

        // Конфигурационные категории MelonPreferences
        public static MelonPreferences_Category ConfigCategory;
        /// <summary>
        /// Bundle size for non-shotgun rounds when no held revolver matches the round's caliber;
        /// DetermineTargetCount treats a value of 0 or below as 6.
        /// </summary>
        public static MelonPreferences_Entry<int> RevolverBundleCount;
        /// <summary>
        /// Size of side-by-side shell bundles; DetermineTargetCount treats 0 or below as 2.
        /// Drum-shotgun bundles ignore this setting and are always 6.
        /// </summary>
        public static MelonPreferences_Entry<int> ShotgunBundleCount;
        /// <summary>
        /// Every OnGrabbedHaptics call in this class checks this flag first, including the one
        /// inside TriggerHapticsOnHoldingHand.
        /// </summary>
        public static MelonPreferences_Entry<bool> HapticsFeedback;
        /// <summary>
        /// Only Log reads this flag; messages sent through MelonLogger.Error are printed whatever
        /// its value.
        /// </summary>
        public static MelonPreferences_Entry<bool> DebugLogging;

        /// <summary>
        /// The preference entries are created before PatchAll, and Log dereferences
        /// DebugLogging.Value with no null check, so logging before this method has run would
        /// throw.
        /// </summary>
        public override void OnInitializeMelon()
        {
            ConfigCategory = MelonPreferences.CreateCategory("Speedloader", "Настройки быстрой перезарядки");
            // The numeric argument is only the default, used when no saved value exists for the
            // entry.
            RevolverBundleCount = ConfigCategory.CreateEntry("RevolverBundleCount", 6, "Патронов в клипе для револьвера");
            ShotgunBundleCount = ConfigCategory.CreateEntry("ShotgunBundleCount", 2, "Патронов для двустволки");
            HapticsFeedback = ConfigCategory.CreateEntry("HapticsFeedback", true, "Виброотдача контроллера");
            DebugLogging = ConfigCategory.CreateEntry("DebugLogging", true, "Логировать в консоль MelonLoader");

            // Applies the Harmony patches declared on SpeedloaderPatches alone, not every patch
            // type in the assembly.
            HarmonyInstance.PatchAll(typeof(SpeedloaderPatches));

            Log("==========================================================================");
            Log("[Speedloader v1.0.0] Загружен! Двустволка: ровно 2 патрона рядом. Барабанный дробовик/револьверы: 6 по кругу.");
            Log("==========================================================================");
        }

        /// <summary>
        /// Object references and instance IDs tracked from the previous scene no longer describe
        /// live bundles, so both collections are emptied on each scene load.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            ActiveClips.Clear();
            BundledExtraIds.Clear();
            // Both timestamps go back to -10, the same value they start with.
            LastPouchGrabTime = -10f;
            LastDirectPouchReloadTime = -10f;
        }

        /// <summary>
        /// Runs every frame, walking each clip: it queues entries whose primary round is gone,
        /// picks up the holding hand lazily, and for each extra either drops it from tracking or
        /// re-freezes it.
        /// </summary>
        public override void OnUpdate()
        {
            // Returns before allocating the removal list when nothing is tracked, which is the
            // common case.
            if (ActiveClips.Count == 0) return;

            // Keys are collected and removed after the loop because ActiveClips cannot be changed
            // while it is being enumerated.
            List<int> clipsToRemove = new List<int>();

            foreach (var kvp in ActiveClips)
            {
                int primaryId = kvp.Key;
                ClipData clip = kvp.Value;

                // Unity's overloaded equality makes a destroyed primary round compare equal to
                // null, so clips whose round was destroyed by the game are caught here too.
                if (clip == null || clip.primaryBullet == null)
                {
                    clipsToRemove.Add(primaryId);
                    continue;
                }

                // Проверяем, не лежит ли патрон в руке игрока и обновляем ссылку на захват
                if (clip.handGrabber == null && clip.primaryBullet.grabbable != null && clip.primaryBullet.grabbable.PrimaryGrabber != null)
                {
                    // TryCast yields null when the primary grabber is not a hand grabber, so
                    // handGrabber stays null and the lookup is retried on the next frame.
                    clip.handGrabber = clip.primaryBullet.grabbable.PrimaryGrabber.TryCast<HVRHandGrabber>();
                }

                // Обработка открепившихся патронов
                for (int i = clip.extras.Count - 1; i >= 0; i--)
                {
                    // The extras loop runs from the end so RemoveAt does not shift an unvisited
                    // element into the current index.
                    RevolverBullet extra = clip.extras[i];
                    if (extra == null)
                    {
                        clip.extras.RemoveAt(i);
                        continue;
                    }

                    // An extra whose parent is no longer the primary round counts as taken out of
                    // the bundle; its ID leaves BundledExtraIds and OnUpdate stops managing it.
                    if (extra.transform.parent != clip.primaryBullet.transform)
                    {
                        // Открепился (игрок вытащил из подсумка)
                        BundledExtraIds.Remove(extra.GetInstanceID());
                        clip.extras.RemoveAt(i);
                    }
                    else
                    {
                        // Внутри связки, поддерживаем безопасность и фиксированную иерархию
                        KeepBundledState(extra);
                    }
                }
            }

            // Removal happens only after enumeration; a clip whose extras list has emptied stays
            // registered until its primary round is gone.
            foreach (int id in clipsToRemove)
            {
                ActiveClips.Remove(id);
            }
        }

        /// <summary>
        /// Only writes when DebugLogging is on; callable only after OnInitializeMelon has created
        /// the entry.
        /// </summary>
        internal static void Log(string msg)
        {
            if (DebugLogging.Value)
            {
                MelonLogger.Msg(msg);
            }
        }

        /// <summary>
        /// Looks for a held break-action gun in two passes. First each hand's grabbed object
        /// matches if it, a child or a parent has BreakActionAmmo or BreakActionManager, or its
        /// name contains "breakaction". Then any BreakActionManager whose grabbable is hand-grabbed
        /// and not socketed matches. The first match wins and its name goes to gunName, which stays
        /// null when the result is false.
        /// </summary>
        internal static bool IsPlayerHoldingBreakAction(out string gunName)
        {
            gunName = null;
            var grabbers = UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>();
            if (grabbers != null)
            {
                foreach (var g in grabbers)
                {
                    if (g == null || g.GrabbedTarget == null) continue;
                    var obj = g.GrabbedTarget;

                    // Searching children first and then parents lets a grab on the gun's root or
                    // on any part beneath it resolve to the gun's component.
                    var ammo = obj.GetComponentInChildren<BreakActionAmmo>() ?? obj.GetComponentInParent<BreakActionAmmo>();
                    var bam = obj.GetComponentInChildren<BreakActionManager>() ?? obj.GetComponentInParent<BreakActionManager>();
                    // Lowercasing makes the name test case-insensitive; a null name becomes empty
                    // and cannot match.
                    string name = (obj.name ?? "").ToLowerInvariant();

                    if (ammo != null || bam != null || name.Contains("breakaction"))
                    {
                        gunName = obj.name;
                        return true;
                    }
                }
            }

            // The scene-wide pass catches a held gun whose component was not found from the hand's
            // grabbed object.
            var bams = UnityEngine.Object.FindObjectsOfType<BreakActionManager>();
            if (bams != null)
            {
                foreach (var bm in bams)
                {
                    if (bm == null) continue;
                    var grab = bm.Grabbable;
                    // A gun that is hand-grabbed but also socketed does not count as held.
                    if (grab != null && grab.IsHandGrabbed && !grab.IsSocketed)
                    {
                        gunName = bm.name;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same two-pass search as IsPlayerHoldingBreakAction, but for cylinder guns. In the hand
        /// pass a RevolverManager decides: it matches when isShotgun is set, the name contains
        /// "shotgun", or its ammo's caliber contains "12" or it has more than 5 chambers. Only when
        /// there is no manager does a RevolverAmmo decide, matching on a "12" caliber or a
        /// "shotgun" name.
        /// </summary>
        internal static bool IsPlayerHoldingDrumShotgun(out string gunName)
        {
            gunName = null;
            var grabbers = UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>();
            if (grabbers != null)
            {
                foreach (var g in grabbers)
                {
                    if (g == null || g.GrabbedTarget == null) continue;
                    var obj = g.GrabbedTarget;

                    var ammo = obj.GetComponentInChildren<RevolverAmmo>() ?? obj.GetComponentInParent<RevolverAmmo>();
                    var rev = obj.GetComponentInChildren<RevolverManager>() ?? obj.GetComponentInParent<RevolverManager>();
                    if (rev != null)
                    {
                        bool isDrumShotgun = rev.isShotgun || (obj.name ?? "").ToLowerInvariant().Contains("shotgun") || (rev.revolverAmmo != null && ((rev.revolverAmmo.caliber ?? "").ToLowerInvariant().Contains("12") || rev.revolverAmmo.cylinderCapacity > 5));
                        if (isDrumShotgun)
                        {
                            gunName = obj.name;
                            return true;
                        }
                    }
                    else if (ammo != null)
                    {
                        bool isShotgunAmmo = (ammo.caliber ?? "").ToLowerInvariant().Contains("12") || (obj.name ?? "").ToLowerInvariant().Contains("shotgun");
                        if (isShotgunAmmo)
                        {
                            gunName = obj.name;
                            return true;
                        }
                    }
                }
            }

            var revs = UnityEngine.Object.FindObjectsOfType<RevolverManager>();
            if (revs != null)
            {
                foreach (var r in revs)
                {
                    if (r == null) continue;
                    // The scene-wide test has no chamber-count clause, and the gun must also be
                    // hand-grabbed and not socketed to match.
                    bool isDrumShotgun = r.isShotgun || (r.name ?? "").ToLowerInvariant().Contains("shotgun") || (r.revolverAmmo != null && (r.revolverAmmo.caliber ?? "").ToLowerInvariant().Contains("12"));
                    if (isDrumShotgun)
                    {
                        var grab = r.Grabbable;
                        if (grab != null && grab.IsHandGrabbed && !grab.IsSocketed)
                        {
                            gunName = r.name;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Chooses bundle size and shape for a round. Rounds whose caliber contains "12", "gauge"
        /// or "shell", or whose object name contains "shell", are shotgun rounds. A held
        /// break-action gives a side-by-side bundle of ShotgunBundleCount, a held drum shotgun a
        /// ring of 6, and otherwise side-by-side is the default. Other rounds form a ring sized to
        /// a held revolver of the same caliber, else RevolverBundleCount. reason is set on every
        /// path.
        /// </summary>
        internal static int DetermineTargetCount(RevolverBullet bullet, out bool isSideBySide, out string reason)
        {
            string cal = (bullet.caliber ?? "").ToLowerInvariant();
            string goname = (bullet.gameObject.name ?? "").ToLowerInvariant();

            // These are substring tests, so any caliber text containing "12" counts as a shotgun
            // caliber.
            bool isShotgunCaliber = cal.Contains("12") || cal.Contains("gauge") || cal.Contains("shell");
            bool isShotgun = isShotgunCaliber || goname.Contains("shell");

            if (isShotgun)
            {
                string handedGun;
                // The break-action check runs first, so when both kinds of gun would match, the
                // side-by-side shape wins.
                if (IsPlayerHoldingBreakAction(out handedGun))
                {
                    isSideBySide = true;
                    reason = $"В руке двустволка '{handedGun}' -> ровно 2 гильзы рядом";
                    // Example: a setting of 3 yields a row of 3 shells; a setting of 0 yields 2.
                    return ShotgunBundleCount.Value > 0 ? ShotgunBundleCount.Value : 2;
                }
                else if (IsPlayerHoldingDrumShotgun(out handedGun))
                {
                    isSideBySide = false;
                    reason = $"В руке барабанный дробовик '{handedGun}' -> 6 гильз в барабан";
                    // This count is fixed and reads neither a preference nor the gun's cylinder
                    // capacity.
                    return 6;
                }
                else
                {
                    // Дефолт для 12 калибра — двустволка, 2 патрона рядом
                    isSideBySide = true;
                    reason = "12 калибр (дефолт двустволка) -> ровно 2 гильзы рядом";
                    return ShotgunBundleCount.Value > 0 ? ShotgunBundleCount.Value : 2;
                }
            }
            else
            {
                // Revolver bundles are always rings, whichever branch below supplies the count.
                isSideBySide = false;

                // Проверяем, какой револьвер в руке
                var grabbers = UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>();
                // Hand pass: the first held object whose cylinder caliber equals the round's
                // caliber, ignoring case, supplies the count.
                if (grabbers != null)
                {
                    foreach (var g in grabbers)
                    {
                        if (g == null || g.GrabbedTarget == null) continue;
                        var obj = g.GrabbedTarget;
                        var rev = obj.GetComponentInChildren<RevolverManager>() ?? obj.GetComponentInParent<RevolverManager>();
                        var ammo = obj.GetComponentInChildren<RevolverAmmo>() ?? obj.GetComponentInParent<RevolverAmmo>();

                        // When the manager is missing or has no revolverAmmo, the object's
                        // RevolverAmmo, if any, is compared instead.
                        if (rev != null && rev.revolverAmmo != null)
                        {
                            if (string.Equals(rev.revolverAmmo.caliber, bullet.caliber, StringComparison.OrdinalIgnoreCase))
                            {
                                // A capacity of 0 or below falls back to 6; a 5-chamber cylinder
                                // gives a bundle of 5.
                                int cap = rev.revolverAmmo.cylinderCapacity > 0 ? rev.revolverAmmo.cylinderCapacity : 6;
                                reason = $"В руке револьвер '{obj.name}' (емкость {cap})";
                                return cap;
                            }
                        }
                        else if (ammo != null)
                        {
                            if (string.Equals(ammo.caliber, bullet.caliber, StringComparison.OrdinalIgnoreCase))
                            {
                                int cap = ammo.cylinderCapacity > 0 ? ammo.cylinderCapacity : 6;
                                reason = $"В руке револьвер '{obj.name}' (емкость {cap})";
                                return cap;
                            }
                        }
                    }
                }

                // Если в руках нет — проверяем в общем списке
                var revs = UnityEngine.Object.FindObjectsOfType<RevolverManager>();
                if (revs != null)
                {
                    foreach (var r in revs)
                    {
                        // Managers flagged isShotgun are skipped in this scene-wide pass, and the
                        // gun must be hand-grabbed, unsocketed and have revolverAmmo.
                        if (r == null || r.isShotgun) continue;
                        var grab = r.Grabbable;
                        if (grab != null && grab.IsHandGrabbed && !grab.IsSocketed && r.revolverAmmo != null)
                        {
                            if (string.Equals(r.revolverAmmo.caliber, bullet.caliber, StringComparison.OrdinalIgnoreCase))
                            {
                                int cap = r.revolverAmmo.cylinderCapacity > 0 ? r.revolverAmmo.cylinderCapacity : 6;
                                reason = $"В руке револьвер '{r.gameObject.name}' (емкость {cap})";
                                return cap;
                            }
                        }
                    }
                }

                reason = $"Револьверный патрон '{bullet.caliber}' (дефолт барабан)";
                // Reached when no held revolver matched the caliber, including when nothing at all
                // is held.
                return RevolverBundleCount.Value > 0 ? RevolverBundleCount.Value : 6;
            }
        }

        /// <summary>
        /// Builds a bundle around primaryBullet: totalCount - 1 clones of it are parented to it at
        /// computed local offsets, frozen and registered. It returns at once for a null round, a
        /// count of 1 or less, or a round that already leads a clip or is itself a bundled extra,
        /// so a clone never starts a second bundle. The clip is stored, and haptics fire, only when
        /// at least one clone survived.
        /// </summary>
        internal static void CreateClip(RevolverBullet primaryBullet, int totalCount, bool isSideBySide, HVRHandGrabber grabber)
        {
            if (primaryBullet == null || totalCount <= 1) return;
            int id = primaryBullet.GetInstanceID();
            if (ActiveClips.ContainsKey(id) || BundledExtraIds.Contains(id)) return;

            // Чистим дубликаты на материнском патроне
            for (int i = primaryBullet.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = primaryBullet.transform.GetChild(i);
                // Leftover child rounds and clone-named children are destroyed so a round is never
                // bundled on top of old extras; the loop counts down over child indices.
                if (child.name.Contains("_Clip_") || child.GetComponent<RevolverBullet>() != null)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            ClipData data = new ClipData
            {
                primaryBullet = primaryBullet,
                handGrabber = grabber,
                isSideBySide = isSideBySide
            };

            // Offsets are computed for the extras only; the primary round sits at the shape's
            // local origin.
            int extraCount = totalCount - 1;
            Vector3[] localOffsets = new Vector3[extraCount];

            // Вычисляем геометрию связки по камерам ствола
            string cal = (primaryBullet.caliber ?? "").ToLowerInvariant();
            // The shotgun test is repeated here to pick the default ring radius and to let "12"
            // cylinders calibrate it.
            string goname = (primaryBullet.gameObject.name ?? "").ToLowerInvariant();
            bool isShotgunCaliber = cal.Contains("12") || cal.Contains("gauge") || cal.Contains("shell");
            bool isShotgun = isShotgunCaliber || goname.Contains("shell");

            // Side-by-side bundles are rows; everything else, including drum-shotgun bundles,
            // becomes a ring.
            if (isSideBySide)
            {
                // Двустволка: доп патрон лежит ровно вровень рядом
                float geometricOffset = 0.022f;

                // Попробуем найти любую двустволку на сцене и взять расстояние ее стволов
                var baAmmos = UnityEngine.Object.FindObjectsOfType<BreakActionAmmo>();
                if (baAmmos != null)
                {
                    foreach (var b in baAmmos)
                    {
                        if (b != null && b.chamberPositions != null && b.chamberPositions.Length >= 2)
                        {
                            if (b.chamberPositions[0] != null && b.chamberPositions[1] != null)
                            {
                                float d = Vector3.Distance(b.chamberPositions[0].position, b.chamberPositions[1].position);
                                // A measured spacing replaces the 0.022 default only if it lies
                                // strictly between 0.01 and 0.06. The first qualifying
                                // break-action in the scene is used, held or not.
                                if (d > 0.01f && d < 0.06f) { geometricOffset = d; break; }
                            }
                        }
                    }
                }

                // The side-by-side shape places the extras in a row along local +X, one spacing apart.
                for (int i = 0; i < extraCount; i++)
                {
                    // Example: spacing 0.022 and 3 rounds in total put the extras at x = 0.022 and
                    // x = 0.044, with the primary at 0.
                    localOffsets[i] = new Vector3(geometricOffset * (i + 1), 0, 0);
                }
            }
            else
            {
                // Цилиндр / барабанный дробовик: патроны по кругу
                float radius = isShotgun ? 0.025f : 0.0135f;

                // Попробуем найти любой револьвер на сцене и вычислить радиус из его камер
                var revolvers = UnityEngine.Object.FindObjectsOfType<RevolverAmmo>();
                if (revolvers != null)
                {
                    foreach (var r in revolvers)
                    {
                        if (r != null && r.chamberPositions != null && r.chamberPositions.Length >= 2)
                        {
                            // A cylinder calibrates the radius if its caliber equals the round's,
                            // ignoring case, or, for shotgun rounds, contains "12"; both chamber
                            // transforms must exist either way.
                            if ((string.Equals(r.caliber, primaryBullet.caliber, StringComparison.OrdinalIgnoreCase) || isShotgun && (r.caliber ?? "").ToLowerInvariant().Contains("12")) && r.chamberPositions[0] != null && r.chamberPositions[1] != null)
                            {
                                float d = Vector3.Distance(r.chamberPositions[0].position, r.chamberPositions[1].position);
                                // Chamber spacings outside the open range 0.005 to 0.08 are
                                // ignored and the search moves to the next cylinder.
                                if (d > 0.005f && d < 0.08f)
                                {
                                    // Adjacent slots on a circle of radius R with n equal slots
                                    // are a chord 2R·sin(π/n) apart, so R = d / (2·sin(π/n)), with
                                    // n = totalCount. Example: d = 0.0135 and 6 rounds give
                                    // sin(30°) = 0.5, so R = 0.0135.
                                    float r_calc = d / (2f * Mathf.Sin(Mathf.PI / totalCount));
                                    // The derived radius must also fall strictly between 0.005 and
                                    // 0.08; otherwise the next cylinder is tried, and if none
                                    // qualifies the default radius stays.
                                    if (r_calc > 0.005f && r_calc < 0.08f)
                                    {
                                        radius = r_calc;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Slot 0 belongs to the primary round, so the loop starts at 1 and the extras take
                // angles step, 2·step and so on.
                float step = 360f / totalCount;
                for (int i = 1; i < totalCount; i++)
                {
                    float theta = i * step * Mathf.Deg2Rad;
                    // Subtracting 1 from the cosine shifts the circle's centre to -radius on X, so
                    // slot 0 lands at the primary's origin. Example: radius 0.0135, 6 rounds, i =
                    // 3 gives θ = 180° and offset (-0.027, 0, 0), the slot opposite the primary.
                    localOffsets[i - 1] = new Vector3(
                        radius * (Mathf.Cos(theta) - 1f),
                        radius * Mathf.Sin(theta),
                        0f
                    );
                }
            }

            Log($"[Speedloader] Формируем клип: 1 основной + {extraCount} доп. (всего ровно {totalCount} шт.) [sideBySide={isSideBySide}]");

            // Clones are collected first and parented afterwards; offsets are assigned by position
            // in tempClones, so when a clone fails the survivors take the first offsets and the
            // last slots stay empty.
            List<RevolverBullet> tempClones = new List<RevolverBullet>();
            for (int i = 0; i < extraCount; i++)
            {
                try
                {
                    // Instantiate copies the round's whole hierarchy, which is why the clone's
                    // children are filtered right after.
                    GameObject clone = UnityEngine.Object.Instantiate(primaryBullet.gameObject);
                    clone.name = $"{primaryBullet.gameObject.name}_Clip_{i + 1}";

                    // Удаляем всё потомственное (HVRHandGrabber, вложенные клоны)
                    for (int c = clone.transform.childCount - 1; c >= 0; c--)
                    {
                        Transform child = clone.transform.GetChild(c);
                        // Children named with "_Clip_" or "hand", or carrying a RevolverBullet or
                        // HVRHandGrabber, are removed from the clone. The primary's children
                        // destroyed above still exist at this point because Destroy takes effect
                        // at frame end, so copies of them must be stripped again here.
                        if (child.name.Contains("_Clip_") || child.GetComponent<RevolverBullet>() != null || child.name.ToLowerInvariant().Contains("hand") || child.GetComponent<HVRHandGrabber>() != null)
                        {
                            UnityEngine.Object.Destroy(child.gameObject);
                        }
                    }

                    var rb = clone.GetComponent<RevolverBullet>();
                    // A clone with no RevolverBullet at its root cannot be loaded, so it is
                    // destroyed and the bundle comes out one round short.
                    if (rb == null)
                    {
                        UnityEngine.Object.Destroy(clone);
                        continue;
                    }

                    tempClones.Add(rb);
                }
                catch (Exception ex)
                {
                    MelonLogger.Error($"[Speedloader] Ошибка при создании патрона #{i}: {ex}");
                }
            }

            // Упаковываем созданные патроны: фиксируем их трансформации и заранее настраиваем физику
            for (int i = 0; i < tempClones.Count; i++)
            {
                RevolverBullet extra = tempClones[i];
                GameObject eGo = extra.gameObject;

                // Мгновенно отключаем физическое взаимодействие и изображение на магазине
                if (extra.ammoBagMagazine != null) extra.ammoBagMagazine.enabled = false;
                // Disabling the grabbable right away keeps a hand from grabbing the clone before
                // it is attached.
                if (extra.grabbable != null) extra.grabbable.enabled = false;

                // Прикрепляем к материнскому патрону
                eGo.transform.SetParent(primaryBullet.transform, false);
                // SetParent with worldPositionStays false means the offset is read in the primary
                // round's local space, so the bundle moves and turns with the round.
                eGo.transform.localPosition = localOffsets[i];
                eGo.transform.localRotation = Quaternion.identity;
                // A local scale of 1 makes each extra take exactly the primary round's scale.
                eGo.transform.localScale = Vector3.one;

                // Устанавливаем клон в неподвижное состояние
                KeepBundledState(extra);

                data.extras.Add(extra);
                // Registering the ID also makes CreateClip refuse to start a new bundle on this
                // clone.
                BundledExtraIds.Add(extra.GetInstanceID());
            }

            // If every clone failed, nothing is registered and the primary stays a single round.
            if (data.extras.Count > 0)
            {
                ActiveClips[id] = data;
                if (HapticsFeedback.Value && grabber != null)
                {
                    // Any exception from the haptics call is swallowed so it cannot escape
                    // CreateClip after the clip is registered.
                    try { grabber.OnGrabbedHaptics(); } catch { }
                }
            }
        }

        /// <summary>
        /// Freezes a bundled extra: magazine and grabbable off, rigidbody kinematic with collision
        /// detection off, and every collider beneath it disabled. Each property is written only
        /// when it differs, so the per-frame calls from OnUpdate make no redundant writes. The
        /// reload methods switch thisColliders, magazine and grabbable back on before loading.
        /// </summary>
        internal static void KeepBundledState(RevolverBullet extra)
        {
            if (extra == null) return;

            if (extra.ammoBagMagazine != null && extra.ammoBagMagazine.enabled)
                extra.ammoBagMagazine.enabled = false;

            if (extra.grabbable != null && extra.grabbable.enabled)
                extra.grabbable.enabled = false;

            if (extra.thisRb != null)
            {
                if (!extra.thisRb.isKinematic)
                    extra.thisRb.isKinematic = true;
                if (extra.thisRb.detectCollisions)
                    extra.thisRb.detectCollisions = false;
            }

            // Passing true also returns colliders on inactive children, so they stay disabled if
            // those children are later activated.
            var colliders = extra.GetComponentsInChildren<Collider>(true);
            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    var c = colliders[i];
                    if (c != null && c.enabled) c.enabled = false;
                }
            }
        }

        /// <summary>
        /// Loads a bundle into a revolver or drum-shotgun cylinder. If any chamber holds a fired
        /// casing, casings are ejected and the fired chambers are cleared by hand. Free chambers
        /// are then listed, the round and hand released, extras unparented, and the primary
        /// followed by its extras loaded one per free chamber in index order, with leftovers
        /// destroyed. It returns false when chamber data is missing or no chamber is free, though
        /// fired casings may already have been ejected by then.
        /// </summary>
        internal static bool ExecuteSpeedloaderReload(RevolverAmmo revAmmo, RevolverBullet clipBullet, ClipData clip)
        {
            var chambers = revAmmo.chamberDataArray;
            if (chambers == null) return false;

            bool ejectedSpent = false;
            for (int i = 0; i < chambers.Length; i++)
            {
                // A chamber counts as spent only when it is both loaded and fired.
                if (chambers[i] != null && chambers[i].isLoaded && chambers[i].isFired)
                {
                    ejectedSpent = true;
                    break;
                }
            }

            if (ejectedSpent)
            {
                Log("[Speedloader] Быстрая перезарядка: принудительно выбрасываем стреляные гильзы из барабана.");
                try
                {
                    // Whatever this call does, the loop below clears each fired chamber directly,
                    // so the free-chamber scan finds them empty even if the call threw.
                    revAmmo.EjectBullets(Vector3.down * 4.0f, true);
                }
                catch (Exception ex)
                {
                    Log("[Speedloader] Предупреждение revAmmo.EjectBullets: " + ex.Message);
                }

                for (int i = 0; i < chambers.Length; i++)
                {
                    RevolverAmmo.ChamberData data = chambers[i];
                    if (data != null && data.isLoaded && data.isFired)
                    {
                        if (data.bullet != null)
                        {
                            try { data.bullet.Eject(Vector3.down * 4.0f); } catch { }
                        }
                        // Clearing isLoaded is what puts this chamber into freeIndices below.
                        data.isLoaded = false;
                        data.isFired = false;
                        data.bullet = null;
                    }
                }
            }

            // ШАГ А: Собираем первые N ID камер, которые ПОСЛЕ очистки окажутся свободными
            List<int> freeIndices = new List<int>();
            // Chambers whose data is null are never listed, so nothing is loaded into them.
            for (int i = 0; i < chambers.Length; i++)
            {
                if (chambers[i] != null && !chambers[i].isLoaded)
                {
                    freeIndices.Add(i);
                }
            }

            if (freeIndices.Count == 0)
            {
                Log("[Speedloader] В барабане нет свободных камор. Перезарядка не требуется.");
                return false;
            }

            // ШАГ Б: Освобождаем как материнский патрон, так и его части на случай сдвигов и коллизий при вставке
            if (clipBullet != null && clipBullet.grabbable != null)
            {
                try
                {
                    if (clipBullet.grabbable.IsHandGrabbed)
                    {
                        clipBullet.grabbable.ForceRelease();
                    }
                }
                catch (Exception ex)
                {
                    Log("[Speedloader] Предупреждение ForceRelease bullet: " + ex.Message);
                }
            }

            // The hand comes from the clip record when known, otherwise from the round's primary
            // grabber; it is used for the release below and for haptics after loading.
            HVRHandGrabber grabber = clip?.handGrabber;
            if (grabber == null && clipBullet != null && clipBullet.grabbable != null && clipBullet.grabbable.PrimaryGrabber != null)
            {
                grabber = clipBullet.grabbable.PrimaryGrabber.TryCast<HVRHandGrabber>();
            }

            if (grabber != null)
            {
                try
                {
                    // The hand is released only if it still holds this round.
                    if (grabber.GrabbedTarget != null && clipBullet != null && grabber.GrabbedTarget == clipBullet.grabbable)
                    {
                        grabber.ForceRelease();
                    }
                }
                catch (Exception ex)
                {
                    Log("[Speedloader] Предупреждение ForceRelease hand: " + ex.Message);
                }
            }

            // ШАГ В: Полностью отвязываем все доп патроны от оружия под их физику (чтобы родительские трансформации не мешали)
            if (clip?.extras != null)
            {
                foreach (var e in clip.extras)
                {
                    if (e != null)
                    {
                        // SetParent(null) keeps world placement, which can leave a localScale
                        // other than 1 when the primary was scaled, so it is reset.
                        e.transform.SetParent(null);
                        e.transform.localScale = Vector3.one;
                    }
                }
            }

            // ШАГ Г: Формируем единый список управляемых патронов: материнский + части связки
            List<RevolverBullet> allClipBullets = new List<RevolverBullet>();
            // The primary round goes first, so it takes the lowest-indexed free chamber.
            if (clipBullet != null) allClipBullets.Add(clipBullet);
            if (clip?.extras != null)
            {
                foreach (var e in clip.extras)
                {
                    if (e != null)
                    {
                        allClipBullets.Add(e);
                    }
                }
            }

            // ШАГ Д: Загружаем ВСЕ связки ПОСТЕПЕННО и НЕЗАВИСИМО ДРУГ ОТ ДРУГА по свободным камерам!
            int totalToLoad = Mathf.Min(freeIndices.Count, allClipBullets.Count);
            // Example: a 6-round bundle with chambers 1 and 4 free loads the primary into 1 and
            // the first extra into 4, and the other four extras are destroyed below.
            for (int j = 0; j < totalToLoad; j++)
            {
                int cidx = freeIndices[j];
                var item = allClipBullets[j];
                try
                {
                    // Физически включаем коллайдеры, грабер, магазин и даем патрону право загружаться
                    if (item.thisColliders != null)
                    {
                        for (int k = 0; k < item.thisColliders.Length; k++)
                        {
                            Collider c = item.thisColliders[k];
                            if (c != null) c.enabled = true;
                        }
                    }
                    if (item.ammoBagMagazine != null) item.ammoBagMagazine.enabled = true;
                    if (item.grabbable != null) item.grabbable.enabled = true;
                    // Extras were frozen by KeepBundledState, so their listed colliders, magazine
                    // and grabbable are switched back on and canBeLoaded set before LoadBullet
                    // receives them.
                    item.canBeLoaded = true;

                    revAmmo.LoadBullet(item, cidx);

                    // Уничтожаем мусорный грабер, чтобы он НИКОГДА не вырвал патрон из барабана, пока игрок заряжает следующую связку!
                    if (item.grabbable != null)
                    {
                        item.grabbable.enabled = false;
                        UnityEngine.Object.Destroy(item.grabbable);
                    }

                    // Уничтожаем мусорный магазин на шейпе
                    if (item.ammoBagMagazine != null)
                    {
                        item.ammoBagMagazine.enabled = false;
                        UnityEngine.Object.Destroy(item.ammoBagMagazine);
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Error($"[Speedloader] Ошибка LoadBullet револьвера в камору #{cidx}: {ex}");
                }
                finally
                {
                    // ГАРАНТИРОВАННО очищаем патрон от отслеживания в мусорном хэшсете,
                    // чтобы патчи Harmony никогда его не заблокировали!
                    BundledExtraIds.Remove(item.GetInstanceID());
                }
            }

            // Уничтожаем невостребованные объекты связки (если было меньше свободных камор, чем патронов)
            for (int j = totalToLoad; j < allClipBullets.Count; j++)
            {
                // Only rounds beyond totalToLoad are destroyed; a round whose LoadBullet threw is
                // kept, and its ID has already left tracking in the finally block.
                var item = allClipBullets[j];
                if (item != null)
                {
                    BundledExtraIds.Remove(item.GetInstanceID());
                    UnityEngine.Object.Destroy(item.gameObject);
                }
            }

            // Тактильная отдача
            if (grabber != null && HapticsFeedback.Value)
            {
                try { grabber.OnGrabbedHaptics(); } catch { }
            }

            Log($"[Speedloader] Барабан револьвера/дробовика заряжен! Заряжено камор: {totalToLoad}. Клип перенесён в оружие.");
            // Returns true even when some LoadBullet calls threw; those errors are only logged.
            return true;
        }

        /// <summary>
        /// Same sequence as ExecuteSpeedloaderReload, run against a break-action gun's barrel data:
        /// Vector3.back is the ejection vector and EjectBullets takes a single argument. Returns
        /// false when chamber data is missing or every barrel still holds a live shell.
        /// </summary>
        internal static bool ExecuteShotgunReload(BreakActionAmmo baAmmo, RevolverBullet clipShell, ClipData clip)
        {
            var chambers = baAmmo.chamberDataArray;
            if (chambers == null) return false;

            // Проверяем, стреляли ли гильзы в стволах
            bool ejectedSpent = false;
            for (int i = 0; i < chambers.Length; i++)
            {
                // A barrel counts as spent only when it is both loaded and fired; a live shell
                // keeps its barrel out of freeIndices.
                if (chambers[i] != null && chambers[i].isLoaded && chambers[i].isFired)
                {
                    ejectedSpent = true;
                    break;
                }
            }

            if (ejectedSpent)
            {
                Log("[Speedloader] Быстрая перезарядка: принудительно выбрасываем стреляные гильзы из двустволки.");
                try
                {
                    baAmmo.EjectBullets(Vector3.back * 4.0f);
                }
                catch (Exception ex)
                {
                    Log("[Speedloader] Предупреждение baAmmo.EjectBullets: " + ex.Message);
                }

                for (int i = 0; i < chambers.Length; i++)
                {
                    BreakActionAmmo.ChamberData data = chambers[i];
                    if (data != null && data.isLoaded && data.isFired)
                    {
                        if (data.bullet != null)
                        {
                            try { data.bullet.Eject(Vector3.back * 4.0f); } catch { }
                        }
                        // Clearing the barrel data by hand ensures the scan below sees the barrel
                        // as empty even if EjectBullets threw.
                        data.isLoaded = false;
                        data.isFired = false;
                        data.bullet = null;
                    }
                }
            }

            // ШАГ А: Собираем первые N ID стволов, которые ПОСЛЕ очистки окажутся свободными
            List<int> freeIndices = new List<int>();
            for (int i = 0; i < chambers.Length; i++)
            {
                if (chambers[i] != null && !chambers[i].isLoaded)
                {
                    freeIndices.Add(i);
                }
            }

            if (freeIndices.Count == 0)
            {
                Log("[Speedloader] Все стволы двустволки уже заряжены live-патронами, клип не вставляем.");
                return false;
            }

            // ШАГ Б: Освобождаем материнский патрон и его части
            if (clipShell != null && clipShell.grabbable != null)
            {
                try
                {
                    if (clipShell.grabbable.IsHandGrabbed)
                    {
                        clipShell.grabbable.ForceRelease();
                    }
                }
                catch (Exception ex)
                {
                    Log("[Speedloader] Предупреждение ForceRelease shell: " + ex.Message);
                }
            }

            // Hand lookup as in the revolver path: the clip record first, then the shell's primary
            // grabber.
            HVRHandGrabber grabber = clip?.handGrabber;
            if (grabber == null && clipShell != null && clipShell.grabbable != null && clipShell.grabbable.PrimaryGrabber != null)
            {
                grabber = clipShell.grabbable.PrimaryGrabber.TryCast<HVRHandGrabber>();
            }
            if (grabber != null)
            {
                try
                {
                    if (grabber.GrabbedTarget != null && clipShell != null && grabber.GrabbedTarget == clipShell.grabbable)
                    {
                        grabber.ForceRelease();
                    }
                }
                catch (Exception ex)
                {
                    Log("[Speedloader] Предупреждение ForceRelease hand: " + ex.Message);
                }
            }

            // ШАГ В: Отвязываем все доп патроны связки
            if (clip?.extras != null)
            {
                foreach (var e in clip.extras)
                {
                    if (e != null)
                    {
                        e.transform.SetParent(null);
                        e.transform.localScale = Vector3.one;
                    }
                }
            }

            // ШАГ Г: Формируем единый список управляемых гильз
            List<RevolverBullet> allClipShells = new List<RevolverBullet>();
            // The primary shell goes first and fills the lowest-indexed free barrel.
            if (clipShell != null) allClipShells.Add(clipShell);
            if (clip?.extras != null)
            {
                foreach (var e in clip.extras)
                {
                    if (e != null)
                    {
                        allClipShells.Add(e);
                    }
                }
            }

            // ШАГ Д: Заряжаем ВСЕ связки ПОСТЕПЕННО и НЕЗАВИСИМО ДРУГ ОТ ДРУГА в свободные стволы!
            int totalToLoad = Mathf.Min(freeIndices.Count, allClipShells.Count);
            // Example: a 2-shell bundle with both barrels fired ejects both, frees barrels 0 and
            // 1, and loads the primary into 0 and the extra into 1.
            for (int j = 0; j < totalToLoad; j++)
            {
                int cidx = freeIndices[j];
                var item = allClipShells[j];
                try
                {
                    if (item.thisColliders != null)
                    {
                        for (int k = 0; k < item.thisColliders.Length; k++)
                        {
                            Collider c = item.thisColliders[k];
                            if (c != null) c.enabled = true;
                        }
                    }
                    if (item.ammoBagMagazine != null) item.ammoBagMagazine.enabled = true;
                    if (item.grabbable != null) item.grabbable.enabled = true;
                    // The shell is re-enabled and marked loadable before LoadBullet, the same as
                    // in the revolver path.
                    item.canBeLoaded = true;

                    baAmmo.LoadBullet(item, cidx);

                    // Уничтожаем мусорный грабер и магазин
                    if (item.grabbable != null)
                    {
                        item.grabbable.enabled = false;
                        UnityEngine.Object.Destroy(item.grabbable);
                    }
                    if (item.ammoBagMagazine != null)
                    {
                        item.ammoBagMagazine.enabled = false;
                        UnityEngine.Object.Destroy(item.ammoBagMagazine);
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Error($"[Speedloader] Ошибка LoadBullet двустволки в ствол #{cidx}: {ex}");
                }
                finally
                {
                    // ГАРАНТИРОВАННО очищаем гильзу от отслеживания в хэшсете, чтобы вернулся дефолтный патрон из ящика,
                    // и жадные патчи больше её не тронули
                    BundledExtraIds.Remove(item.GetInstanceID());
                }
            }

            // Уничтожаем невостребованные гильзы (если стволов меньше, чем гильз в упаковке)
            for (int j = totalToLoad; j < allClipShells.Count; j++)
            {
                // Shells beyond the number of free barrels are destroyed after their IDs leave
                // tracking.
                var item = allClipShells[j];
                if (item != null)
                {
                    BundledExtraIds.Remove(item.GetInstanceID());
                    UnityEngine.Object.Destroy(item.gameObject);
                }
            }

            // Тактильная отдача
            if (grabber != null && HapticsFeedback.Value)
            {
                try { grabber.OnGrabbedHaptics(); } catch { }
            }

            Log($"[Speedloader] Двустволка заряжена! Заряжено стволов: {totalToLoad}. Гильзы перенесены в оружие.");
            return true;
        }

        /// <summary>
        /// Fills every free chamber from a single pouch round, with no prebuilt bundle. After the
        /// same spent-casing ejection, the round itself takes the first free chamber and fresh
        /// clones fill the rest, one per remaining chamber. Unlike the clip reloads it does not use
        /// BundledExtraIds or look up a hand, and haptics go to whichever hand holds the gun.
        /// </summary>
        internal static void ExecuteDirectPouchReloadRevolver(RevolverAmmo revAmmo, RevolverBullet pouchBullet)
        {
            var chambers = revAmmo.chamberDataArray;
            if (chambers == null) return;

            bool ejected = false;
            for (int i = 0; i < chambers.Length; i++)
            {
                if (chambers[i] != null && chambers[i].isLoaded && chambers[i].isFired)
                {
                    ejected = true;
                    break;
                }
            }

            if (ejected)
            {
                // Exceptions from ejection are swallowed without logging; the loop below clears
                // fired chambers either way.
                try { revAmmo.EjectBullets(Vector3.down * 4.0f, true); } catch { }
                for (int i = 0; i < chambers.Length; i++)
                {
                    var data = chambers[i];
                    if (data != null && data.isLoaded && data.isFired)
                    {
                        if (data.bullet != null)
                        {
                            try { data.bullet.Eject(Vector3.down * 4.0f); } catch { }
                        }
                        data.isLoaded = false;
                        data.isFired = false;
                        data.bullet = null;
                    }
                }
            }

            List<int> freeIndices = new List<int>();
            for (int i = 0; i < chambers.Length; i++)
            {
                if (chambers[i] != null && !chambers[i].isLoaded)
                {
                    freeIndices.Add(i);
                }
            }

            // With a full cylinder the pouch round is neither released nor cloned.
            if (freeIndices.Count == 0) return;

            if (pouchBullet.grabbable != null && pouchBullet.grabbable.IsHandGrabbed)
            {
                try { pouchBullet.grabbable.ForceRelease(); } catch { }
            }
            if (pouchBullet.ammoBagMagazine != null)
            {
                // The flag is set on the pouch round before any clone is made or loaded.
                pouchBullet.ammoBagMagazine.hasBeenGrabbed = true;
            }

            List<RevolverBullet> injectedPool = new List<RevolverBullet>() { pouchBullet };

            // Counting starts at 1 because the pouch round covers the first free chamber. Example:
            // 4 free chambers give the original plus clones _PouchFill_1 to _PouchFill_3.
            for (int i = 1; i < freeIndices.Count; i++)
            {
                try
                {
                    GameObject clone = UnityEngine.Object.Instantiate(pouchBullet.gameObject);
                    clone.name = $"{pouchBullet.gameObject.name}_PouchFill_{i}";

                    for (int c = clone.transform.childCount - 1; c >= 0; c--)
                    {
                        Transform child = clone.transform.GetChild(c);
                        // Same child filtering as in CreateClip, keyed on "_PouchFill_" names
                        // instead of "_Clip_".
                        if (child.name.Contains("_PouchFill_") || child.GetComponent<RevolverBullet>() != null || child.name.ToLowerInvariant().Contains("hand") || child.GetComponent<HVRHandGrabber>() != null)
                        {
                            UnityEngine.Object.Destroy(child.gameObject);
                        }
                    }

                    var rb = clone.GetComponent<RevolverBullet>();
                    if (rb != null)
                    {
                        injectedPool.Add(rb);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(clone);
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Error($"[Speedloader] Ошибка клонирования патрона для подсумка #{i}: {ex}");
                }
            }

            // A failed clone shortens the pool, so the last free chambers stay empty.
            int totalToLoad = Mathf.Min(freeIndices.Count, injectedPool.Count);
            for (int j = 0; j < totalToLoad; j++)
            {
                int cidx = freeIndices[j];
                var item = injectedPool[j];
                try
                {
                    // Clones start from the pouch round's state, so colliders, magazine and
                    // grabbable are enabled and canBeLoaded set on every item before loading.
                    if (item.thisColliders != null)
                    {
                        for (int k = 0; k < item.thisColliders.Length; k++)
                        {
                            if (item.thisColliders[k] != null) item.thisColliders[k].enabled = true;
                        }
                    }
                    if (item.ammoBagMagazine != null) item.ammoBagMagazine.enabled = true;
                    if (item.grabbable != null) item.grabbable.enabled = true;
                    item.canBeLoaded = true;

                    revAmmo.LoadBullet(item, cidx);

                    if (item.grabbable != null)
                    {
                        item.grabbable.enabled = false;
                        UnityEngine.Object.Destroy(item.grabbable);
                    }
                    if (item.ammoBagMagazine != null)
                    {
                        item.ammoBagMagazine.enabled = false;
                        UnityEngine.Object.Destroy(item.ammoBagMagazine);
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Error($"[Speedloader] Ошибка LoadBullet из подсумка в камору #{cidx}: {ex}");
                }
            }

            // The hand is found from the gun's object rather than from the released round.
            TriggerHapticsOnHoldingHand(revAmmo.gameObject);
            Log($"[Speedloader] Прямая перезарядка из подсумка: заряжено {totalToLoad} камор в барабан.");
        }

        /// <summary>
        /// Break-action counterpart of ExecuteDirectPouchReloadRevolver, with Vector3.back as the
        /// ejection vector. Example: with one barrel fired and one live, only the emptied barrel is
        /// free, so the pouch shell fills it and no clone is made.
        /// </summary>
        internal static void ExecuteDirectPouchReloadShotgun(BreakActionAmmo baAmmo, RevolverBullet pouchShell)
        {
            var chambers = baAmmo.chamberDataArray;
            if (chambers == null) return;

            bool ejected = false;
            for (int i = 0; i < chambers.Length; i++)
            {
                if (chambers[i] != null && chambers[i].isLoaded && chambers[i].isFired)
                {
                    ejected = true;
                    break;
                }
            }

            if (ejected)
            {
                try { baAmmo.EjectBullets(Vector3.back * 4.0f); } catch { }
                for (int i = 0; i < chambers.Length; i++)
                {
                    var data = chambers[i];
                    if (data != null && data.isLoaded && data.isFired)
                    {
                        if (data.bullet != null)
                        {
                            try { data.bullet.Eject(Vector3.back * 4.0f); } catch { }
                        }
                        data.isLoaded = false;
                        data.isFired = false;
                        data.bullet = null;
                    }
                }
            }

            List<int> freeIndices = new List<int>();
            for (int i = 0; i < chambers.Length; i++)
            {
                if (chambers[i] != null && !chambers[i].isLoaded)
                {
                    freeIndices.Add(i);
                }
            }

            // A gun with no free barrel leaves the pouch shell untouched in the hand.
            if (freeIndices.Count == 0) return;

            if (pouchShell.grabbable != null && pouchShell.grabbable.IsHandGrabbed)
            {
                try { pouchShell.grabbable.ForceRelease(); } catch { }
            }
            if (pouchShell.ammoBagMagazine != null)
            {
                pouchShell.ammoBagMagazine.hasBeenGrabbed = true;
            }

            List<RevolverBullet> injectedPool = new List<RevolverBullet>() { pouchShell };

            // One clone per free barrel after the first; the pouch shell itself fills the first.
            for (int i = 1; i < freeIndices.Count; i++)
            {
                try
                {
                    GameObject clone = UnityEngine.Object.Instantiate(pouchShell.gameObject);
                    clone.name = $"{pouchShell.gameObject.name}_PouchFill_{i}";

                    for (int c = clone.transform.childCount - 1; c >= 0; c--)
                    {
                        Transform child = clone.transform.GetChild(c);
                        if (child.name.Contains("_PouchFill_") || child.GetComponent<RevolverBullet>() != null || child.name.ToLowerInvariant().Contains("hand") || child.GetComponent<HVRHandGrabber>() != null)
                        {
                            UnityEngine.Object.Destroy(child.gameObject);
                        }
                    }

                    var rb = clone.GetComponent<RevolverBullet>();
                    if (rb != null)
                    {
                        injectedPool.Add(rb);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(clone);
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Error($"[Speedloader] Ошибка клонирования гильзы для подсумка #{i}: {ex}");
                }
            }

            // If a clone failed, the pool is shorter than the free list and the last free barrels
            // stay empty.
            int totalToLoad = Mathf.Min(freeIndices.Count, injectedPool.Count);
            for (int j = 0; j < totalToLoad; j++)
            {
                int cidx = freeIndices[j];
                var item = injectedPool[j];
                try
                {
                    if (item.thisColliders != null)
                    {
                        for (int k = 0; k < item.thisColliders.Length; k++)
                        {
                            if (item.thisColliders[k] != null) item.thisColliders[k].enabled = true;
                        }
                    }
                    if (item.ammoBagMagazine != null) item.ammoBagMagazine.enabled = true;
                    if (item.grabbable != null) item.grabbable.enabled = true;
                    item.canBeLoaded = true;

                    baAmmo.LoadBullet(item, cidx);

                    if (item.grabbable != null)
                    {
                        item.grabbable.enabled = false;
                        UnityEngine.Object.Destroy(item.grabbable);
                    }
                    if (item.ammoBagMagazine != null)
                    {
                        item.ammoBagMagazine.enabled = false;
                        UnityEngine.Object.Destroy(item.ammoBagMagazine);
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Error($"[Speedloader] Ошибка LoadBullet двустволки из подсумка в ствол #{cidx}: {ex}");
                }
            }

            // Haptics go to the hand holding the gun, found from the gun's object.
            TriggerHapticsOnHoldingHand(baAmmo.gameObject);
            Log($"[Speedloader] Прямая перезарядка из подсумка: заряжено {totalToLoad} стволов двустволки.");
        }

        /// <summary>
        /// Pulses the first hand whose grabbed object is the gun, contains it, lies inside it, or
        /// shares its root transform. Nothing happens when haptics are off, the gun object is null
        /// or no hand qualifies, and any exception is swallowed.
        /// </summary>
        internal static void TriggerHapticsOnHoldingHand(GameObject gunGo)
        {
            if (!HapticsFeedback.Value || gunGo == null) return;
            try
            {
                var grabbers = UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>();
                if (grabbers != null)
                {
                    foreach (var g in grabbers)
                    {
                        if (g == null || g.GrabbedTarget == null) continue;
                        GameObject heldGo = g.GrabbedTarget.gameObject;
                        // The shared-root test lets a grab on a separate object under the gun's
                        // root count as holding the gun.
                        if (heldGo == gunGo || gunGo.transform.IsChildOf(heldGo.transform) || heldGo.transform.IsChildOf(gunGo.transform) || heldGo.transform.root == gunGo.transform.root)
                        {
                            g.OnGrabbedHaptics();
                            // Only one hand is pulsed, even when both hands are on the gun.
                            break;
                        }
                    }
                }
            }
            catch { }
        }
    }
}

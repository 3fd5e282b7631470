// The host's part, played with the stand-ins in stubs/: MelonLoader finds, creates and starts the mod, the game
// builds its scene, and the engine runs frames. The mod itself is reached only through what MelonLoader calls.
using System;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons.Guns;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public static MelonMod Mod { get; private set; }

    /// <summary>Starts the game anew: an empty scene, the mod loaded through its MelonInfo, then the first scene.</summary>
    public static void Start()
    {
        Mod?.HarmonyInstance.UnpatchAll(Mod.HarmonyInstance.Id);
        foreach (Transform t in Object.FindObjectsOfType<Transform>()) Object.Destroy(t.gameObject);
        Time.time = 0f;
        var info = Assembly.Load("Speedloader").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
        Mod.OnSceneWasLoaded(1, "Range");
    }

    /// <summary>One engine frame: the clock moves on, every enabled AmmoBagMagazine updates, then the mod.</summary>
    public static void Frame(float seconds = 1f / 60f)
    {
        Time.time += seconds;
        foreach (AmmoBagMagazine mag in Object.FindObjectsOfType<AmmoBagMagazine>().Where(m => m.enabled)) mag.Update();
        Mod.OnUpdate();
    }

    /// <summary>The hand takes the round out of the pouch: a frame before, the grab, and the grab's frame.</summary>
    public static void Grab(HVRHandGrabber hand, RevolverBullet round)
    {
        Frame();
        hand.GrabbedTarget = round.grabbable;
        Frame();
    }

    public static HVRHandGrabber Hand(string name, Component held = null)
    {
        var hand = new GameObject(name).AddComponent<HVRHandGrabber>();
        hand.GrabbedTarget = held?.GetComponentInParent<HVRGrabbable>();
        return hand;
    }

    /// <summary>A round: from the ammo pouch when inPouch, else loose.</summary>
    public static RevolverBullet Round(string caliber, bool inPouch = true)
    {
        var go = new GameObject(caliber.Contains("12") ? "Shell" : "Bullet");
        var round = go.AddComponent<RevolverBullet>();
        round.caliber = caliber;
        go.AddComponent<HVRGrabbable>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<Collider>();
        if (inPouch) go.AddComponent<AmmoBagMagazine>();
        return round;
    }

    /// <summary>A cylinder gun: RevolverManager on the gun, RevolverAmmo on its cylinder, chambers spacing apart.</summary>
    public static RevolverAmmo Revolver(string name, string caliber, int chambers, float spacing = 0.015f)
    {
        var gun = new GameObject(name);
        gun.AddComponent<RevolverManager>();
        gun.AddComponent<HVRGrabbable>();
        var ammo = AddChambers<RevolverAmmo>(gun, "Cylinder", caliber, chambers, spacing);
        ammo.cylinderCapacity = chambers;
        return ammo;
    }

    public static BreakActionAmmo BreakAction(string name, float spacing = 0.03f)
    {
        var gun = new GameObject(name);
        gun.AddComponent<BreakActionManager>();
        gun.AddComponent<HVRGrabbable>();
        return AddChambers<BreakActionAmmo>(gun, "Barrels", "12ga", 2, spacing);
    }

    private static T AddChambers<T>(GameObject gun, string name, string caliber, int count, float spacing) where T : ChamberedAmmo, new()
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(gun.transform);
        var ammo = holder.AddComponent<T>();
        ammo.caliber = caliber;
        ammo.chamberPositions = Enumerable.Range(0, count).Select(i =>
        {
            var chamber = new GameObject($"Chamber{i}").transform;
            chamber.SetParent(holder.transform);
            chamber.localPosition = new Vector3(i * spacing, 0, 0);
            return chamber;
        }).ToArray();
        ammo.chamberDataArray = Enumerable.Range(0, count).Select(_ => new ChamberedAmmo.ChamberData()).ToArray();
        return ammo;
    }

    /// <summary>Seats a loose round in a chamber the game's way; fired, it is a spent casing.</summary>
    public static RevolverBullet Seat(ChamberedAmmo ammo, int index, bool fired)
    {
        var round = Round(ammo.caliber, inPouch: false);
        ammo.LoadBullet(round, index);
        ammo.chamberDataArray[index].isFired = fired;
        return round;
    }

    public static string Chambers(ChamberedAmmo ammo) => string.Join(" ", Enumerable.Range(0, ammo.chamberDataArray.Length)
        .Select(i => ammo.chamberDataArray[i]).Select(c => !c.isLoaded ? "empty" : c.isFired ? "fired" : "live"));
}

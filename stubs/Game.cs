// Stand-in for the game's own classes (namespace Il2Cpp): rounds, the ammo pouch's magazine, revolver cylinders and
// break-action barrels, with the game's own single-round loading. A round's parts resolve on its own GameObject.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2Cpp
{
    public class RevolverBullet : MonoBehaviour
    {
        public string caliber;
        public bool canBeLoaded = true;

        public HVRGrabbable grabbable => GetComponent<HVRGrabbable>();

        public AmmoBagMagazine ammoBagMagazine => GetComponent<AmmoBagMagazine>();

        public Rigidbody thisRb => GetComponent<Rigidbody>();

        public Il2CppReferenceArray<Collider> thisColliders => gameObject.components.OfType<Collider>().ToArray();

        /// <summary>Throws the round out of the gun: it leaves its chamber and falls freely.</summary>
        public void Eject(Vector3 velocity)
        {
            transform.SetParent(null);
            if (thisRb != null) thisRb.isKinematic = false;
        }
    }

    /// <summary>Sits on a round in the ammo pouch.</summary>
    public class AmmoBagMagazine : MonoBehaviour
    {
        public bool hasBeenGrabbed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var bullet = GetComponent<RevolverBullet>();
            if (bullet != null && bullet.grabbable != null && bullet.grabbable.IsHandGrabbed) hasBeenGrabbed = true;
        }
    }

    /// <summary>What cylinders and barrels share: chambers, seating a round, ejecting, single-round loading.</summary>
    public abstract class ChamberedAmmo : MonoBehaviour
    {
        public class ChamberData
        {
            public bool isLoaded;
            public bool isFired;
            public RevolverBullet bullet;
        }

        public string caliber;
        public Il2CppReferenceArray<Transform> chamberPositions;
        public Il2CppReferenceArray<ChamberData> chamberDataArray;

        /// <summary>Seats a round that may be loaded in the chamber at index.</summary>
        public void LoadBullet(RevolverBullet bullet, int index)
        {
            if (!bullet.canBeLoaded) return;
            bullet.transform.SetParent(chamberPositions[index], false);
            bullet.transform.localPosition = Vector3.zero;
            bullet.canBeLoaded = false;
            ChamberData chamber = chamberDataArray[index];
            chamber.isLoaded = true;
            chamber.isFired = false;
            chamber.bullet = bullet;
        }

        protected void Eject(Vector3 velocity, bool onlyFired)
        {
            for (int i = 0; i < chamberDataArray.Length; i++)
            {
                ChamberData chamber = chamberDataArray[i];
                if (!chamber.isLoaded || (onlyFired && !chamber.isFired)) continue;
                chamber.bullet?.Eject(velocity);
                chamber.isLoaded = false;
                chamber.isFired = false;
                chamber.bullet = null;
            }
        }

        /// <summary>The game's own load: one round of this calibre into the first free chamber.</summary>
        protected void LoadSingle(RevolverBullet revBullet)
        {
            if (!string.Equals(revBullet.caliber, caliber, StringComparison.OrdinalIgnoreCase)) return;
            for (int i = 0; i < chamberDataArray.Length; i++)
            {
                if (chamberDataArray[i].isLoaded) continue;
                revBullet.grabbable?.ForceRelease();
                LoadBullet(revBullet, i);
                return;
            }
        }
    }

    public class RevolverAmmo : ChamberedAmmo
    {
        public int cylinderCapacity;
        public bool isCylinderLocked;

        public void EjectBullets(Vector3 velocity, bool onlyFired) => Eject(velocity, onlyFired);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadingTriggerEntered(RevolverBullet revBullet, Collider other) => LoadSingle(revBullet);
    }

    public class BreakActionAmmo : ChamberedAmmo
    {
        public BreakActionManager breakActionManager => GetComponentInParent<BreakActionManager>();

        public void EjectBullets(Vector3 velocity) => Eject(velocity, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadingTriggerEntered(RevolverBullet revBullet, Collider other) => LoadSingle(revBullet);
    }

    public class BreakActionManager : MonoBehaviour
    {
        public bool barrelLocked;

        public HVRGrabbable Grabbable => GetComponent<HVRGrabbable>();

        public bool IsBarrelLocked() => barrelLocked;
    }
}

// Stand-in for HurricaneVR, the VR interaction framework the game is built on: grabbable objects, the grabbers
// and hands that hold them (a hand's buzz is one printed line), and the revolver manager of its gun kit.
using System;
using System.Linq;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using UnityEngine;

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour
    {
        /// <summary>The grabbers holding this object, in scene order; the first is the primary one.</summary>
        private HVRGrabberBase[] Holders => FindObjectsOfType<HVRGrabberBase>().Where(g => ReferenceEquals(g.GrabbedTarget, this)).ToArray();

        public HVRGrabberBase PrimaryGrabber => Holders.FirstOrDefault();

        public bool IsHandGrabbed => Holders.Any(g => g is HVRHandGrabber);

        public bool IsSocketed { get; set; }

        public void ForceRelease()
        {
            foreach (HVRGrabberBase grabber in Holders) grabber.ForceRelease();
        }
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    /// <summary>Any grabber; the host grabs by setting GrabbedTarget.</summary>
    public class HVRGrabberBase : MonoBehaviour
    {
        public HVRGrabbable GrabbedTarget { get; set; }

        public void ForceRelease() => GrabbedTarget = null;
    }

    public class HVRHandGrabber : HVRGrabberBase
    {
        public void OnGrabbedHaptics() => Console.WriteLine($"[Haptics] {name} buzzes");
    }
}

namespace Il2CppHurricaneVR.Framework.Weapons.Guns
{
    public class RevolverManager : MonoBehaviour
    {
        public bool isShotgun;

        public RevolverAmmo revolverAmmo => GetComponentInChildren<RevolverAmmo>();

        public HVRGrabbable Grabbable => GetComponent<HVRGrabbable>();
    }
}

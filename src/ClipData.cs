/*
 * Plain data holder that groups a primary revolver bullet, any extra bullets, a hand grabber and a
 * side-by-side flag.
 */
using System.Collections.Generic;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core.Grabbers;

namespace Speedloader
{
    public class ClipData
    {
        /// <summary>
        /// The null! initializer only silences nullable warnings, so this field stays null until
        /// assigned.
        /// </summary>
        public RevolverBullet primaryBullet = null!;
        public List<RevolverBullet> extras = new List<RevolverBullet>();
        public HVRHandGrabber handGrabber = null!;
        public bool isSideBySide = false;
    }
}

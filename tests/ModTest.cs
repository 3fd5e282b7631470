using System;
using System.IO;
using System.Linq;
using Il2Cpp;
using UnityEngine;
using Xunit;

// The mod, the scene and the clock are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Speedloader.Tests
{
    /// <summary>Each test starts the game anew, with its console captured.</summary>
    public abstract class ModTest : IDisposable
    {
        private static readonly string Settings = Path.Combine("UserData", "MelonPreferences.cfg");
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();

        protected ModTest()
        {
            Directory.CreateDirectory("UserData");
            File.Delete(Settings);
            Console.SetOut(Log);
            Host.Start();
        }

        public void Dispose()
        {
            Console.SetOut(console);
            File.Delete(Settings);
        }

        /// <summary>Writes UserData/MelonPreferences.cfg, then starts the game again so that the mod reads it.</summary>
        protected void StartWithSettings(string speedloaderTable)
        {
            File.WriteAllText(Settings, "[Speedloader]\n" + speedloaderTable);
            Log.GetStringBuilder().Clear();
            Host.Start();
        }

        protected int Buzzes => Log.ToString().Split('\n').Count(line => line.Contains("buzzes"));

        protected static RevolverBullet[] Copies(RevolverBullet round) =>
            Enumerable.Range(0, round.transform.childCount).Select(i => round.transform.GetChild(i).GetComponent<RevolverBullet>()).ToArray();

        protected static RevolverBullet[] Seated(ChamberedAmmo ammo) =>
            Enumerable.Range(0, ammo.chamberDataArray.Length).Select(i => ammo.chamberDataArray[i].bullet).ToArray();

        /// <summary>A bundle of the given calibre made in the left hand, with the gun (if any) in the right.</summary>
        protected static RevolverBullet Bundle(string caliber, Component gunInHand = null)
        {
            Host.Hand("RightHand", gunInHand);
            var round = Host.Round(caliber);
            Host.Grab(Host.Hand("LeftHand"), round);
            return round;
        }
    }
}

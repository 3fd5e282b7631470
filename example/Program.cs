// The start: a short play session with the mod loaded, first a six-shot revolver, then a break-action shotgun.
using System;
using Il2Cpp;

Host.Start();

var cylinder = Host.Revolver("Revolver", ".357", 6);
var gunHand = Host.Hand("RightHand", cylinder);
Host.Seat(cylinder, 0, fired: true);
Host.Seat(cylinder, 1, fired: true);
Host.Seat(cylinder, 2, fired: false);
var pouchHand = Host.Hand("LeftHand");
Load(cylinder, Host.Round(".357"), cylinder.LoadingTriggerEntered);

gunHand.GrabbedTarget = null;
var barrels = Host.BreakAction("BreakActionShotgun");
gunHand.GrabbedTarget = barrels.breakActionManager.Grabbable;
Host.Seat(barrels, 0, fired: true);
Host.Seat(barrels, 1, fired: true);
Host.Frame(1f);
Load(barrels, Host.Round("12ga"), barrels.LoadingTriggerEntered);

// The hand takes a round out of the pouch, then touches the gun's loading trigger with it.
void Load(ChamberedAmmo gun, RevolverBullet round, Action<RevolverBullet, UnityEngine.Collider> loadingTrigger)
{
    Console.WriteLine($"{gun.transform.parent.name} before: {Host.Chambers(gun)}");
    Host.Grab(pouchHand, round);
    Console.WriteLine($"In the left hand: {1 + round.transform.childCount} round(s)");
    loadingTrigger(round, round.GetComponent<UnityEngine.Collider>());
    Host.Frame();
    Console.WriteLine($"{gun.transform.parent.name} after: {Host.Chambers(gun)}");
}

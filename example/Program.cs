// The host's part: loads the plug-in as BepInEx would and shows a tipped-over cart being used.
using System;
using UnityEngine;
using UnStuck;

new GameObject().AddComponent<Plugin>();
Player.m_localPlayer = new GameObject().AddComponent<Player>();
var cart = new GameObject();
cart.transform.rotation = new Quaternion(0.6f, 0.3f, 0.2f, 0.7f);
Rigidbody body = cart.AddComponent<Rigidbody>();
Vagon vagon = cart.AddComponent<Vagon>();
Console.WriteLine(vagon.GetHoverText());
vagon.Interact(Player.m_localPlayer, false, false);
Console.WriteLine("In use: " + vagon.InUse());
vagon.Interact(Player.m_localPlayer, false, true);
vagon.Interact(Player.m_localPlayer, false, false);
for (int step = 0; step < 400; step++)
{
    if (step % 50 == 0) vagon.Interact(Player.m_localPlayer, false, true);
    Time.Step(0.02f);
    if (step % 50 == 0) Console.WriteLine($"{Time.time:F2} s: position {cart.transform.position}, rotation {cart.transform.rotation}, velocity {body.velocity}, constraints {body.constraints}");
}

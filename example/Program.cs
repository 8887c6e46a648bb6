// The host's part: loads the plug-in as BepInEx would and shows a tipped-over cart being used.
using System;
using System.Threading;
using UnityEngine;
using UnStuck;

// Demonstrates the plug-in in one process. With "server" it also listens on port 2456. With
// "client" it joins that port and steps the engine until the server's settings take over. A cart
// with a fixed tilt is then used, alt-used and used again. After that it is alt-used every 50
// steps of 0.02 s, once per game second, while its state is printed.
string mode = args.Length > 0 ? args[0] : "";
new GameObject().AddComponent<Plugin>();
if (mode == "server") ZNet.StartServer(2456);
if (mode == "client") ZNet.StartClient("localhost", 2456);
for (; mode == "client" && Plugin.configSync.IsSourceOfTruth; Thread.Sleep(20)) Time.Step(0.02f);
Player player = Player.m_localPlayer = new GameObject().AddComponent<Player>();
var cart = new GameObject();
cart.transform.rotation = new Quaternion(0.6f, 0.3f, 0.2f, 0.7f);
Rigidbody body = cart.AddComponent<Rigidbody>();
Vagon vagon = cart.AddComponent<Vagon>();
Console.WriteLine(vagon.GetHoverText());
vagon.Interact(player, false, false);
vagon.Interact(player, false, true);
vagon.Interact(player, false, false);
for (int step = 0; step < 400; step++)
{
    if (step % 50 == 0) vagon.Interact(player, false, true);
    Time.Step(0.02f);
    if (step % 50 == 0) Console.WriteLine($"{Time.time:F2} s: position {cart.transform.position}, rotation {cart.transform.rotation}, velocity {body.velocity}, constraints {body.constraints}");
}
if (mode == "client") ZNet.instance.Shutdown();
// A server keeps stepping forever so that it goes on serving clients.
for (; mode == "server"; Thread.Sleep(20)) Time.Step(0.02f);

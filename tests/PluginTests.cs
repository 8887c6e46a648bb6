/*
 * Tests the plug-in on the stub engine, one test at a time, against a single shared Plugin. Host's
 * static constructor loads that Plugin from a fresh temp config holding Height 1.2. Tests set
 * Plugin._self fields directly and put them back afterwards. Host.Step lets real time pass between
 * game steps, so work driven by real time, such as noticing a file edit, also gets a chance to
 * run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnStuck;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// One Plugin for the run, loaded as the example loads it, from a file written beforehand.
public static class Host
{
    /// <summary>
    /// Named with the plugin's GUID plus .cfg, which is the file the BaseUnityPlugin stub opens
    /// under ConfigPath.
    /// </summary>
    public static readonly string ConfigFile = Directory.CreateTempSubdirectory().FullName + "/com.Galvelix.UnStuck.cfg";
    public static readonly Player Player;

    static Host()
    {
        // Must come before the plugin is added, since its base constructor reads ConfigPath.
        Paths.ConfigPath = Path.GetDirectoryName(ConfigFile);
        File.WriteAllText(ConfigFile, "[General]\nHeight = 1.2\n");
        new GameObject().AddComponent<Plugin>();
        Player = Player.m_localPlayer = new GameObject().AddComponent<Player>();
    }

    // Steps the engine until the condition holds, for 6 s at the most.
    public static void Step(Func<bool> until)
    {
        // Returns quietly at the limit; callers assert afterwards, so a timeout shows up as a
        // failed assertion.
        for (var clock = Stopwatch.StartNew(); !until() && clock.ElapsedMilliseconds < 6000; Thread.Sleep(1)) Time.Step(0.02f);
    }

    // One write in place, shared: the watcher sees no truncation and the plugin may read at once.
    public static void Edit(string path, string text)
    {
        using FileStream file = File.Open(path, FileMode.Open, FileAccess.Write, FileShare.Read);
        file.Write(System.Text.Encoding.UTF8.GetBytes(text));
    }
}

public class PluginTests
{
    private readonly Player player = Host.Player;

    private static Vagon Cart()
    {
        var cart = new GameObject();
        cart.transform.rotation = new Quaternion(0.6f, 0.3f, 0.2f, 0.7f);
        cart.AddComponent<Rigidbody>();
        return cart.AddComponent<Vagon>();
    }

    [Fact]
    public void LoadTakesTheFileAndWritesAllFourKeys()
    {
        Assert.Equal(1.2f, Plugin._self.height);
        Assert.Matches("(?s)Сooldown = .*Height = 1.2.*Velitate Time = .*Velitating pover = ", File.ReadAllText(Host.ConfigFile));
    }

    [Fact]
    public void AnEditReachesTheFields()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        string file = File.ReadAllText(Host.ConfigFile);
        int pover = Plugin._self.pover;
        // Each edit comes within 5 s of the last reload.
        foreach (int next in new[] { pover + 1, pover + 2 })
        {
            // Two edits in a row show that a change is picked up again after a reload, not just
            // once.
            Host.Edit(Host.ConfigFile, file.Replace($"pover = {pover}", $"pover = {next}"));
            Host.Step(() => Plugin._self.pover == next);
            Assert.Equal(next, Plugin._self.pover);
        }
    }

    [Fact]
    public void HoverTextOffersUprightOnlyOnAFreeCart()
    {
        Vagon cart = Cart();
        Assert.EndsWith("] Upright", cart.GetHoverText());
        cart.Interact(player, false, false);
        Assert.DoesNotContain("Upright", cart.GetHoverText());
    }

    [Fact]
    public void AltUseUprightsAFreeCartOnceACooldown()
    {
        Vagon cart = Cart();
        cart.Interact(player, false, false);
        cart.Interact(player, false, true);
        cart.Interact(player, true, true);
        Plugin._self.height = 3f;
        cart.Interact(player, false, true);
        Plugin._self.height = 1.2f;
        // Refused while in use and with Height over 2.5: not moved.
        Assert.Equal(Vector3.zero, cart.transform.position);

        // Upright keeps only the yaw: x and z become 0 and y/w stays 0.3/0.7, a ratio that
        // normalizing does not change. The cart's y rises from 0 to Height 1.2.
        cart.Interact(player, false, true);
        Quaternion rotation = cart.transform.rotation;
        Assert.Equal((0f, 1.2f, 0f), (rotation.x, cart.transform.position.y, rotation.z));
        Assert.Equal(0.3 / 0.7, rotation.y / rotation.w, 4);
        // A second upright inside the cooldown would lift the cart by another 1.2 to 2.4, as at
        // the end of the hover test, so y staying at 1.2 shows it was refused.
        cart.Interact(player, false, true);
        Assert.Equal(1.2f, cart.transform.position.y);
    }

    [Fact]
    public void HoverPushesWithVelitatingPoverUntilVelitateTime()
    {
        Vagon cart = Cart();
        Rigidbody body = cart.GetComponent<Rigidbody>();
        int pover = Plugin._self.pover;
        Plugin._self.pover = 100;
        cart.Interact(player, false, true);
        // One step runs the plugin's FixedUpdate, and the stub then turns the impulse into
        // velocity.
        Time.Step(0.02f);
        Plugin._self.pover = pover;
        Assert.Equal(RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ, body.constraints);
        // The ray starts 0.2 above the cart: a gap of 0.2 pushes down.
        Assert.Equal(-0.2 * 100, body.velocity.y, 3);

        float start = Time.time;
        Host.Step(() => Time.time > start + Plugin._self.velitateTime + 0.1f);
        Assert.Equal(RigidbodyConstraints.None, body.constraints);
        Host.Step(() => Time.time > start + Plugin._self.cooldown + 0.1f);
        cart.Interact(player, false, true);
        // After the cooldown another upright lifts the cart by Height again, from 1.2 to 2.4,
        // because the stub never moves a body by its velocity.
        Assert.Equal(2.4f, cart.transform.position.y);
    }
}

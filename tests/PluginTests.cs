using System;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnStuck;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// One Plugin for the run, loaded as the example loads it, from a file written beforehand.
public static class Host
{
    public static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), "unstuck-" + Guid.NewGuid(), "com.Galvelix.UnStuck.cfg");
    public static readonly Player Player;

    static Host()
    {
        Paths.ConfigPath = Path.GetDirectoryName(ConfigFile);
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, "[General]\nHeight = 1.2\n");
        new GameObject().AddComponent<Plugin>();
        Player = Player.m_localPlayer = new GameObject().AddComponent<Player>();
    }

    public static Vagon Cart()
    {
        var cart = new GameObject();
        cart.transform.rotation = new Quaternion(0.6f, 0.3f, 0.2f, 0.7f);
        cart.AddComponent<Rigidbody>();
        return cart.AddComponent<Vagon>();
    }

    public static void Run(float seconds)
    {
        for (float time = 0; time < seconds + 0.1f; time += 0.02f) Time.Step(0.02f);
    }

    public static string Output(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
}

public class PluginTests
{
    private readonly Player player = Host.Player;

    [Fact]
    public void LoadTakesTheFileAndWritesAllFourKeys()
    {
        Assert.Equal(1.2f, Plugin._self.height);
        string file = File.ReadAllText(Host.ConfigFile);
        foreach (string key in new[] { "Сooldown = ", "Height = 1.2", "Velitate Time = ", "Velitating pover = " })
            Assert.Contains(key, file);
    }

    [Fact]
    public void AnEditReachesTheFieldsAtMostOnceInFiveSeconds()
    {
        Thread.Sleep(5500);
        string file = File.ReadAllText(Host.ConfigFile);
        int pover = Plugin._self.pover;
        Edit(file.Replace($"pover = {pover}", $"pover = {pover + 1}"));
        for (int wait = 0; wait < 50 && Plugin._self.pover == pover; wait++) Thread.Sleep(100);
        Assert.Equal(pover + 1, Plugin._self.pover);

        Edit(file.Replace($"pover = {pover}", $"pover = {pover + 2}"));
        Thread.Sleep(1000);
        Assert.Equal(pover + 1, Plugin._self.pover);
    }

    // One write in place, so the watcher does not see the file truncated first.
    private static void Edit(string text)
    {
        using FileStream file = File.OpenWrite(Host.ConfigFile);
        file.Write(System.Text.Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void HoverTextOffersUprightOnlyOnAFreeCart()
    {
        Vagon cart = Host.Cart();
        Assert.EndsWith("] Upright", cart.GetHoverText());
        cart.Interact(player, false, false);
        Assert.DoesNotContain("Upright", cart.GetHoverText());
    }

    [Fact]
    public void AltUseUprightsAFreeCartOnceACooldown()
    {
        Vagon cart = Host.Cart();
        cart.Interact(player, false, false);
        Assert.Contains("Stop it first", Host.Output(() => cart.Interact(player, false, true)));
        cart.Interact(player, true, true);
        Assert.False(cart.InUse());

        Plugin._self.height = 3f;
        cart.Interact(player, false, true);
        Plugin._self.height = 1.2f;
        Assert.Equal(Vector3.zero, cart.transform.position);

        cart.Interact(player, false, true);
        Assert.Equal(new Vector3(0, 1.2f, 0), cart.transform.position);
        Quaternion rotation = cart.transform.rotation;
        Assert.Equal((0f, 0f), (rotation.x, rotation.z));
        Assert.Equal(0.3 / 0.7, rotation.y / rotation.w, 4);

        Assert.Contains("wait for cooldown", Host.Output(() => cart.Interact(player, false, true)));
        Assert.Equal(1.2f, cart.transform.position.y);
    }

    [Fact]
    public void HoverPushesWithVelitatingPoverUntilVelitateTime()
    {
        Vagon cart = Host.Cart();
        Rigidbody body = cart.GetComponent<Rigidbody>();
        int pover = Plugin._self.pover;
        Plugin._self.pover = 100;
        cart.Interact(player, false, true);
        Time.Step(0.02f);
        Plugin._self.pover = pover;
        Assert.Equal(RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ, body.constraints);
        // The ray starts 0.2 above the lifted cart: a gap of 0.2 to Height pushes down.
        Assert.Equal(-0.2 * 100, body.velocity.y, 3);

        Host.Run(Plugin._self.velitateTime);
        Assert.Equal(RigidbodyConstraints.None, body.constraints);
        Host.Run(Plugin._self.cooldown - Plugin._self.velitateTime);
        cart.Interact(player, false, true);
        Assert.Equal(2.4f, cart.transform.position.y);
    }
}

/*
 * Runs the example as a server in its own process, with its own config of Height 1.5 and
 * Velitating pover 150, and joins it from this process's shared plugin. It checks four things: the
 * server's values take over; a local assignment meanwhile goes to the backup; an edit to the
 * server's file reaches the client; and shutdown, or a raised minimum version, leaves the client's
 * own values in effect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ServerSync;
using UnStuck;
using Xunit;

namespace Tests;

public class SyncTests
{
    [Fact]
    public void AJoinedClientTakesTheServersValuesUntilItLeaves()
    {
        // Touching Host runs its static constructor, so the shared plugin exists before configSync
        // is used.
        _ = Host.Player;
        // The stub resolves ConfigPath against the working directory, so the server process reads
        // this file.
        string folder = Directory.CreateTempSubdirectory().FullName, config = folder + "/BepInEx/config/com.Galvelix.UnStuck.cfg";
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "[General]\nHeight = 1.5\nVelitating pover = 150\n");
        using var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{AppContext.BaseDirectory}example.dll\" server")
            { WorkingDirectory = folder, RedirectStandardOutput = true });
        var height = (SyncedConfigEntry<float>)Plugin.configSync.allConfigs.First(c => c.BaseConfig.Definition.Key == "Height");
        int pover = Plugin._self.pover;
        try
        {
            // The server listens once its cart run starts.
            for (string output = ""; !output.Contains("Reloading") || !output.Contains("Cart");) output += server.StandardOutput.ReadLine() ?? throw new EndOfStreamException();
            ZNet.StartClient("localhost", 2456);
            Host.Step(() => !Plugin.configSync.IsSourceOfTruth);
            Assert.Equal((1.5f, 150), (Plugin._self.height, Plugin._self.pover));
            height.AssignLocalValue(1.1f);
            Assert.Equal((1.5f, 1.1f), (height.Value, (float)height.LocalBaseValue));

            Host.Edit(config, File.ReadAllText(config).Replace("pover = 150", "pover = 151"));
            Host.Step(() => Plugin._self.pover == 151);
            Assert.Equal(151, Plugin._self.pover);

            ZNet.instance.Shutdown();
            Assert.True(Plugin.configSync.IsSourceOfTruth);
            Assert.Equal((1.1f, pover), (Plugin._self.height, Plugin._self.pover));

            // The server's version falls below 9.0.0, so the client drops the server on receipt,
            // before any value is applied.
            Plugin.configSync.MinimumRequiredVersion = "9.0.0";
            ZNet.StartClient("localhost", 2456);
            Host.Step(() => ZNet.instance.GetPeers().Count == 0);
            Assert.True(Plugin.configSync.IsSourceOfTruth);
            Assert.Equal((1.1f, pover), (Plugin._self.height, Plugin._self.pover));
        }
        finally
        {
            // Puts back the shared state that other tests use; with no server values in effect,
            // 1.2 becomes the live Height again.
            ZNet.instance?.Shutdown();
            Plugin.configSync.MinimumRequiredVersion = Plugin.ModVersion;
            height.AssignLocalValue(1.2f);
            Process.GetProcessById(server.Id).Kill();
        }
    }
}

/*
 * Runs the plugin as the host stand-in loads it and drives it with the host's commands. Harmony
 * patches are global, so the tests run one at a time, each with its own host and config folder.
 */
using System;
using System.IO;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HostTests : IDisposable {
    readonly StringWriter output = new();
    Host host;

    public HostTests() {
        BepInEx.Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Console.SetOut(output);
    }

    public void Dispose() => host?.Dispose();

    /// <summary>Starts a host with the given start options unless one runs, runs the lines and
    /// returns what they printed.</summary>
    string Run(params string[] lines) {
        host ??= new Host();
        output.GetStringBuilder().Clear();
        foreach (var line in lines) host.Run(line);
        return output.ToString();
    }

    Inventory Bag => host.Player.GetInventory();
    static string At(Inventory inv, int x, int y) => inv.GetItemAt(x, y) is { } i ? i.m_dropPrefab.name + " " + i.m_stack : null;

    [Fact]
    public void StartsReadyWithItsPatchesAndAPickupTakesTheFirstFreeCell() {
        host = new Host();
        Assert.Contains("Slot Anchor 0.1.5 READY. Standalone mode; Quick Stack is not installed. Key: J", output.ToString());
        Assert.DoesNotContain("DISABLED", output.ToString());
        Assert.True(Harmony.HasAnyPatches(SlotAnchor.Plugin.Id));
        Run("give Wood 30", "give Stone 5");
        Assert.Equal("Wood 30", At(Bag, 0, 0));
        Assert.Equal("Stone 5", At(Bag, 1, 0));
    }
}

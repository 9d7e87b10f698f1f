/*
 * Runs the plugin as the host stand-in loads it and drives it with the host's commands. Harmony
 * patches are global, so the tests run one at a time, each with its own host and config folder.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SlotAnchor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test, so the constructor and Dispose run around every single
/// test.
/// </summary>
public class HostTests : IDisposable {
    /// <summary>
    /// Collects all console writes, the stub's Debug.LogError included, so tests can assert on
    /// printed messages.
    /// </summary>
    readonly StringWriter output = new();
    /// <summary>
    /// Null until a test builds one or Run starts one; a test that needs host arguments such as
    /// --qss must build it before its first Run.
    /// </summary>
    Host host;

    public HostTests() {
        // Set before any host starts, so the plugin looks for its .cfg in a fresh folder, where a
        // test can write one first.
        BepInEx.Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Console.SetOut(output);
    }

    public void Dispose() => host?.Dispose();

    /// <summary>Starts a host unless one runs, runs the lines and
    /// returns what they printed.</summary>
    string Run(params string[] lines) {
        host ??= new Host();
        // Cleared after the host is built, so startup lines are not in Run's result; tests that
        // check them read output directly.
        output.GetStringBuilder().Clear();
        foreach (var line in lines) host.Run(line);
        return output.ToString();
    }

    Inventory Bag => host.Player.GetInventory();
    /// <summary>
    /// Key of the encoded lock text, both in the player's custom data and in a container's ZDO.
    /// </summary>
    const string DataKey = "cz.torrodor.valheim.slotanchor.rules.v1";
    const string Locked = "Políčko uzamčeno — pouze ruční přesuny";
    /// <summary>
    /// Gives item name and stack size, such as "Wood 30", or null for an empty cell.
    /// </summary>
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

    [Fact]
    public void TheKeyLocksAndUnlocksTheHoveredPlayerCellInThePlayersData() {
        // With the inventory open and player cell 0,0 hovered, J locks that cell to the item lying
        // in it.
        Assert.Contains(Locked, Run("give Wood 10", "inv", "hover player 0 0", "press J"));
        Assert.Equal("Wood", RuleBook.Decode(host.Player.m_customData[DataKey]).Slots["0,0"]);
        Assert.Contains("#Wood 10", Run("show"));
        // A second J on the same hovered cell removes the rule, and an empty rule set stays
        // stored.
        var output = Run("press J", "show");
        Assert.Contains("Políčko odemčeno", output);
        Assert.DoesNotContain("#", output);
        Assert.Empty(RuleBook.Decode(host.Player.m_customData[DataKey]).Slots);
    }

    [Fact]
    public void AChestLockIsKeptInTheChestsZdoAndShownAfterReopening() {
        Assert.Contains(Locked, Run("open chest", "give Stone 5 chest", "hover chest 0 0", "press J"));
        Assert.Equal("Stone", RuleBook.Decode(host.Containers["chest"].m_nview.GetZDO().GetString(DataKey, "")).Slots["0,0"]);
        Assert.Contains("#Stone 5", Run("close", "open chest", "show"));
        // Stores an empty rule set straight in the ZDO; the next show marks nothing, so the shown
        // locks follow the stored text, not the earlier key press.
        host.Containers["chest"].m_nview.GetZDO().Set(DataKey, "1|");
        Assert.DoesNotContain("#", Run("", "show"));
    }

    [Fact]
    public void TheKeyLocksNothingOnAnEmptyCellInAChestNotOwnedOrWhileChatHasFocus() {
        // An empty cell gives a message, a remote chest the plugin does not own asks for a retry,
        // and with chat focused the key prints nothing; none of the three writes lock data.
        Assert.Contains("Nejdřív vlož do políčka předmět.", Run("inv", "hover player 0 0", "press J"));
        Assert.Contains("Truhla ještě není připravená. Zkus J znovu.", Run("open remote", "give Wood 5 chest", "hover chest 0 0", "press J"));
        Assert.Equal("", Run("give Wood 1", "inv", "hover player 0 0", "chat on", "press J"));
        Assert.False(host.Player.m_customData.ContainsKey(DataKey));
        Assert.Equal("", host.Containers["remote"].m_nview.GetZDO().GetString(DataKey, ""));
    }

    [Fact]
    public void ALockedCellWhoseItemMovedAwayShowsTheGhostOfItsIcon() {
        // Locks 0,0, then picks its Wood up and drops it at 3,0; the emptied locked cell shows the
        // item name in parentheses.
        var output = Run("give Wood 10", "inv", "hover player 0 0", "press J", "click player 0 0", "click player 3 0", "show");
        Assert.Contains("#(Wood)", output);
        Assert.Equal("Wood 10", At(Bag, 3, 0));
    }

    [Fact]
    public void ALockKeySetInTheConfigFileLocksAndJDoesNothing() {
        // The file exists before the first Run starts the host, so the plugin reads K as its lock
        // key.
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Id + ".cfg"), "[1. Controls]\nLock key = K\n");
        Assert.Equal("", Run("give Wood 1", "inv", "hover player 0 0", "press J"));
        Assert.Contains(Locked, Run("press K"));
    }

    /// <summary>Wood 10 locked in player cell 0,0 and Stone 5 locked in 1,0 then moved by hand to 5,0.</summary>
    void LockWoodAndAnEmptyCell() => Run("give Wood 10", "give Stone 5", "inv", "hover player 0 0", "press J", "hover player 1 0", "press J", "click player 1 0", "click player 5 0");

    [Fact]
    public void APickupPassesOverLockedCellsWhileAMoveByHandTopsUpALockedStack() {
        LockWoodAndAnEmptyCell();
        // The new Wood skips 0,0 although it holds Wood, skips 1,0 locked for Stone, and lands in
        // 2,0, free since Stone went to 5,0.
        Run("give Wood 5");
        Assert.Equal("Wood 10", At(Bag, 0, 0));
        Assert.Null(At(Bag, 1, 0));
        Assert.Equal("Wood 5", At(Bag, 2, 0));
        // A move by hand does stack onto the locked Wood: 10 + 5 gives 15.
        Run("open chest", "give Wood 5 chest", "move chest 0 0");
        Assert.Equal("Wood 15", At(Bag, 0, 0));
    }

    [Fact]
    public void AnAutomaticAddIntoALockedCellIsRefused() {
        LockWoodAndAnEmptyCell();
        // An automatic add is refused even when it brings the very item the cell is locked for.
        Assert.Contains("put refused", Run("put player 1 0 Stone 5"));
        Assert.Null(At(Bag, 1, 0));
    }

    [Fact]
    public void ADropByHandIntoALockedCellTakesOnlyItsItemAndRefusesASwapIntoIt() {
        const string Reserved = "Políčko je rezervované pro jiný předmět. Odemkni ho klávesou J.";
        LockWoodAndAnEmptyCell();
        // Stone taken from 5,0 back into its own locked cell 1,0 is accepted.
        Run("click player 5 0", "click player 1 0");
        Assert.Equal("Stone 5", At(Bag, 1, 0));
        var output = Run("click player 0 0", "click player 3 0", "click player 1 0", "click player 0 0", "click player 3 0");
        // Splitting on the message gives one piece more than the times it was printed, so two
        // refusals give three pieces.
        Assert.Equal(2, output.Split(Reserved).Length - 1);
        Assert.Null(At(Bag, 0, 0));
        Assert.Equal("Stone 5", At(Bag, 1, 0));
        Assert.Equal("Wood 10", At(Bag, 3, 0));
    }

    [Fact]
    public void TakeAllLeavesTheItemsInTheChestsLockedCells() {
        // Resin lies in chest 0,0 and Sword in the locked 1,0; take all moves only the Resin, into
        // player 0,0.
        Run("open chest", "give Resin 5 chest", "give Sword 1 chest", "hover chest 1 0", "press J", "takeall");
        var chest = host.Containers["chest"].m_inventory;
        Assert.Single(chest.GetAllItems());
        Assert.Equal("Sword 1", At(chest, 1, 0));
        Assert.Equal("Resin 5", At(Bag, 0, 0));
    }

    [Fact]
    public void StackAllLeavesLockedItemsAndSkipsItemsTheChestHoldsOnlyInALockedCell() {
        // Locked Wood stays with the player, Sword stays since the chest holds Sword only in its
        // locked 1,0, and Stone stacks onto the chest's: 2 + 5 = 7.
        Run("give Wood 10", "give Stone 5", "give Sword 1", "open chest", "hover player 0 0", "press J",
            "give Wood 3 chest", "give Sword 1 chest", "give Stone 2 chest", "hover chest 1 0", "press J", "stackall");
        Assert.Equal("Wood 10", At(Bag, 0, 0));
        Assert.Null(At(Bag, 1, 0));
        Assert.Equal("Sword 1", At(Bag, 2, 0));
        Assert.Equal("Stone 7", At(host.Containers["chest"].m_inventory, 2, 0));
    }

    [Fact]
    public void RelogPutsEveryItemBackInItsSavedCellLockedOnesIncluded() {
        LockWoodAndAnEmptyCell();
        // The count of 2 shows relog restores no extra copies.
        Run("relog");
        Assert.Equal("Wood 10", At(Bag, 0, 0));
        Assert.Equal("Stone 5", At(Bag, 5, 0));
        Assert.Equal(2, Bag.GetAllItems().Count);
    }

    /// <summary>Wood, Resin and Stone in player cells 0,0 to 2,0 with Wood and Stone locked, all left in an opened grave.</summary>
    void DieWithLockedItems() => Run("give Wood 10", "give Resin 3", "give Stone 5", "inv", "hover player 0 0", "press J", "hover player 2 0", "press J", "die", "open grave");

    [Fact]
    public void TakeAllFromTheOwnGravePutsEachItemBackInItsCellLockedOnesIncluded() {
        DieWithLockedItems();
        Assert.Empty(Bag.GetAllItems());
        Run("takeall");
        Assert.Equal(new[] { "Wood 10", "Resin 3", "Stone 5" }, new[] { At(Bag, 0, 0), At(Bag, 1, 0), At(Bag, 2, 0) });
    }

    [Fact]
    public void ASingleItemMovedFromTheOwnGraveGoesBackToItsLockedCell() {
        DieWithLockedItems();
        // Moves the Stone out of the opened grave; it returns to player cell 2,0, which is locked
        // for it.
        Run("move chest 2 0");
        Assert.Equal("Stone 5", At(Bag, 2, 0));
    }

    [Fact]
    public void AGraveOfAnotherPlayerGetsNoRecoveryIntoLockedCells() {
        DieWithLockedItems();
        // An owner id other than the player's makes the grave another player's.
        host.Containers["grave"].GetComponent<TombStone>().m_owner = 2;
        Run("takeall");
        Assert.Null(At(Bag, 0, 0));
        Assert.Null(At(Bag, 2, 0));
    }

    [Fact]
    public void QuickStack1416InstallsTheIntegration() {
        // Starts the host with Quick Stack present at version 1.4.16.
        host = new Host("--qss", "1.4.16");
        var printed = output.ToString();
        Assert.Contains("Slot Anchor 0.1.5 READY. Quick Stack 1.4.16 integration installed. Key: J", printed);
        // The protection message is printed exactly six times.
        Assert.Equal(6, printed.Split("Protected QSS").Length - 1);
    }

    [Fact]
    public void AnotherQuickStackVersionDisablesThePluginWithNoPatchLeft() {
        host = new Host("--qss", "1.4.15");
        // With 1.4.15 the install fails as a whole: no patch is left and J prints nothing.
        Assert.Contains("Slot Anchor DISABLED; no locks are active: System.NotSupportedException: Quick Stack 1.4.15 is installed; supported version is 1.4.16", output.ToString());
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        Assert.Equal("", Run("give Wood 1", "inv", "hover player 0 0", "press J"));
    }

    [Fact]
    public void SortLeavesLockedCellsAndTheirItemsInPlace() {
        host = new Host("--qss", "1.4.16");
        // Cell 0,0 is locked for Sword and then emptied by moving Sword to 5,2; Wood is locked in
        // 3,1. After the sort 0,0 stays empty, Resin, Stone and Sword fill 1,0 to 3,0, and Wood
        // keeps 3,1.
        Run("give Sword 1", "put player 3 1 Wood 10", "put player 0 2 Stone 5", "put player 6 1 Resin 4", "inv",
            "hover player 0 0", "press J", "click player 0 0", "click player 5 2", "hover player 3 1", "press J", "sort player");
        Assert.Equal(new[] { null, "Resin 4", "Stone 5", "Sword 1" }, Enumerable.Range(0, 4).Select(x => At(Bag, x, 0)));
        Assert.Equal("Wood 10", At(Bag, 3, 1));
    }

    [Theory]
    [InlineData("quickstack", "Stone 5")]
    [InlineData("restock", "Stone 5")]
    [InlineData("storeall", null)]
    [InlineData("takeallqss", "Stone 5")]
    [InlineData("trash Wood", "Stone 5")]
    public void QuickStackMovesLeaveTheItemsInLockedCells(string command, string playerStone) {
        host = new Host("--qss", "1.4.16");
        // Player Wood in 3,1 and chest Stone in 0,0 are locked; each command leaves both, and only
        // storeall takes the unlocked player Stone from 0,0.
        Run("give Stone 5", "put player 3 1 Wood 10", "inv", "hover player 3 1", "press J",
            "open chest", "give Stone 30 chest", "give Wood 3 chest", "hover chest 0 0", "press J", command);
        Assert.Equal("Wood 10", At(Bag, 3, 1));
        Assert.Equal("Stone 30", At(host.Containers["chest"].m_inventory, 0, 0));
        Assert.Equal(playerStone, At(Bag, 0, 0));
    }

    [Fact]
    public void ASortIsStoppedWhereAnItemLiesOutsideTheGridOrTwoShareACell() {
        const string Stopped = "Třídění zastaveno: inventář obsahuje neplatné nebo překrývající se pozice.";
        host = new Host("--qss", "1.4.16");
        Run("give Wood 10", "give Stone 5");
        // Puts Stone at column 8, outside the grid, so the sort must stop.
        Bag.GetAllItems()[1].m_gridPos = new(8, 0);
        Assert.Contains(Stopped, Run("sort player"));
        // Now Stone shares 0,0 with Wood, the other case that stops a sort.
        Bag.GetAllItems()[1].m_gridPos = new(0, 0);
        Assert.Contains(Stopped, Run("sort player"));
        Assert.Equal(new(0, 0), Bag.GetAllItems()[1].m_gridPos);
    }
}

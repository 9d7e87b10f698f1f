/*
 * The rules under the jobs: the lock text that is kept in player data and ZDOs, and the exact
 * matches that make a changed game method fail the install instead of being half patched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using SlotAnchor;
using Xunit;

public class RulesTests {
    [Fact]
    public void LocksEncodeInOrdinalOrderAndDecodeBack() {
        var book = new RuleBook();
        book.Slots["3,7"] = "Wood";
        book.Slots["0,0"] = "Čepel";
        string text = book.Encode();
        // Entries come in ordinal order of their slot key, so 0,0 precedes 3,7 although it was
        // added second; the text starts with version 1 and a bar.
        Assert.Equal("1|0,0:xIxlcGVs;3,7:V29vZA==", text);
        Assert.Equal(book.Slots, RuleBook.Decode(text).Slots);
        // A key written 03,7 decodes to the slot 3,7.
        Assert.Equal("Wood", RuleBook.Decode("1|03,7:V29vZA==").Slots["3,7"]);
        Assert.Empty(RuleBook.Decode("1|").Slots);
    }

    [Theory]
    [InlineData("2|0,0:V29vZA==")]
    [InlineData("1|0,0")]
    [InlineData("1|:V29vZA==")]
    [InlineData("1|0:V29vZA==")]
    [InlineData("1|-1,0:V29vZA==")]
    [InlineData("1|0,0:")]
    public void MalformedLockTextIsRejected(string text) => Assert.Throws<FormatException>(() => RuleBook.Decode(text));

    [Fact]
    public void ASecondRuleForTheSameSlotIsRejected() =>
        Assert.Throws<ArgumentException>(() => RuleBook.Decode("1|0,0:V29vZA==;00,0:U3RvbmU="));

    [Fact]
    public void AGameMethodOfAnotherShapeFailsItsPatch() {
        var getAt = AccessTools.Method(typeof(Inventory), "GetItemAt");
        var getAll = AccessTools.Method(typeof(Inventory), "GetAllItems");
        var field = AccessTools.Field(typeof(Inventory), "m_inventory");
        // Builds method bodies made only of n calls to GetItemAt.
        List<CodeInstruction> Calls(int n) => Enumerable.Range(0, n).Select(_ => new CodeInstruction(OpCodes.Call, getAt)).ToList();
        // One call is too few for EmptySlots, while with two it rewrites both into calls to the
        // method passed last.
        Assert.Throws<InvalidOperationException>(() => Instrumentation.EmptySlots(Calls(1), getAt, getAt).ToList());
        Assert.Equal(2, Instrumentation.EmptySlots(Calls(2), getAt, getAll).Count(c => c.Calls(getAll)));
        Assert.Throws<InvalidOperationException>(() => Instrumentation.ListReads(Calls(2), field, getAll, getAt).ToList());
        Assert.Throws<InvalidOperationException>(() => Instrumentation.StackAllChestMatch(Calls(2), getAt, getAll).ToList());
        Assert.Throws<InvalidOperationException>(() => Instrumentation.QuickStackChestReads(Calls(2), field, getAll, getAt, getAt, null));
        // Inventory has no Load with exactly these parameter type names, so the lookup throws.
        Assert.Throws<MissingMethodException>(() => MethodLookup.Exact(typeof(Inventory), "Load", "ZPackage", "System.Int32"));
    }
}

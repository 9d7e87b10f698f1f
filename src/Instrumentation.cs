/*
 * Rewrites the IL of game methods as Harmony transpilers, swapping chosen field reads and calls
 * for given replacement methods. Each transform edits the matching instructions in place, so their
 * labels and blocks are kept, and counts how many it changed. A count other than the expected one
 * throws, so a changed game method makes patching fail instead of being half rewritten. The
 * streaming transforms throw only after the caller has read every instruction.
 * QuickStackChestReads buffers the whole list because it inserts instructions.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace SlotAnchor;

/// <summary>Exact IL transformations applied to unchanged game methods.</summary>
public static class Instrumentation {
    /// <summary>Replace reads of the inventory's item list, either through the
    /// field or through the <c>GetAllItems()</c> call.</summary>
    public static IEnumerable<CodeInstruction> ListReads(
            IEnumerable<CodeInstruction> src, System.Reflection.FieldInfo field,
            System.Reflection.MethodInfo getAll, System.Reflection.MethodInfo replacement) {
        int count = 0;
        foreach (var c in src) {
            // An ldfld pops the inventory and pushes the list, just as a call does. So replacement
            // must be a static method that takes that one instance and returns the same list type,
            // which keeps the stack balanced.
            if ((c.opcode == OpCodes.Ldfld && object.Equals(c.operand, field))
                    || c.Calls(getAll)) {
                c.opcode = OpCodes.Call;
                c.operand = replacement;
                count++;
            }
            yield return c;
        }
        // Any number of reads is accepted, but finding none means the target no longer has the
        // expected shape.
        if (count == 0) {
            throw new InvalidOperationException("Inventory list pattern missing");
        }
    }

    /// <summary>Replace exactly the two slot probes in FindEmptySlot.</summary>
    public static IEnumerable<CodeInstruction> EmptySlots(
            IEnumerable<CodeInstruction> src, System.Reflection.MethodInfo getAt,
            System.Reflection.MethodInfo replacement) {
        int count = 0;
        foreach (var c in src) {
            if (c.Calls(getAt)) {
                c.opcode = OpCodes.Call;
                c.operand = replacement;
                count++;
            }
            yield return c;
        }
        // Only exactly two getAt calls count as a match. More or fewer means FindEmptySlot is not
        // the expected method, and the enumeration throws.
        if (count != 2) {
            throw new InvalidOperationException(
                "FindEmptySlot changed; expected 2 probes, got " + count);
        }
    }

    /// <summary>Replace Quick Stack's two count probes with one cached list,
    /// and its two chest-item probes with the corresponding cached element.</summary>
    public static IEnumerable<CodeInstruction> QuickStackChestReads(
            IEnumerable<CodeInstruction> source,
            System.Reflection.FieldInfo inventoryItems,
            System.Reflection.MethodInfo unlockedItems,
            System.Reflection.MethodInfo count,
            System.Reflection.MethodInfo item,
            LocalBuilder candidates) {
        var code = new List<CodeInstruction>(source);
        int counts = 0;
        int items = 0;

        // A match starts with ldarg.3 followed by a load of inventoryItems. The bound i + 4 <
        // Count keeps the widest lookahead, code[i + 4], inside the list.
        for (var i = 0; i + 4 < code.Count; i++) {
            if (code[i].opcode != OpCodes.Ldarg_3
                || code[i + 1].opcode != OpCodes.Ldfld
                || !object.Equals(code[i + 1].operand, inventoryItems)) {
                continue;
            }

            // Count lookup: list.Count - 1.
            if (code[i + 2].Calls(count) && code[i + 3].opcode == OpCodes.Ldc_I4_1
                    && code[i + 4].opcode == OpCodes.Sub) {
                // The field load becomes a call to unlockedItems on the same argument. The
                // inserted dup and stloc store that list in candidates and leave a copy for the
                // following Count call, so the loop bound becomes the unlocked count minus one.
                code[i + 1].opcode = OpCodes.Call;
                code[i + 1].operand = unlockedItems;
                code.Insert(i + 2, new CodeInstruction(OpCodes.Dup));
                code.Insert(i + 3, new CodeInstruction(OpCodes.Stloc, candidates));
                counts++;
                continue;
            }
            // Candidate lookup: list[j].
            if (code[i + 3].Calls(item)) {
                // Element reads now index candidates instead of the field. The field load becomes
                // Nop rather than being removed, so labels on these instructions survive. These
                // reads rely on the count lookup having already run and filled the local.
                code[i].opcode = OpCodes.Ldloc;
                code[i].operand = candidates;
                code[i + 1].opcode = OpCodes.Nop;
                code[i + 1].operand = null;
                items++;
            }
        }

        if (counts != 2 || items != 2) {
            throw new InvalidOperationException(
                "Quick Stack chest lookup changed; expected two matching loops");
        }
        return code;
    }

    /// <summary>Replace Stack All's chest presence probe with unlocked presence.</summary>
    public static IEnumerable<CodeInstruction> StackAllChestMatch(
            IEnumerable<CodeInstruction> source, System.Reflection.MethodInfo containsItem,
            System.Reflection.MethodInfo containsUnlockedItem) {
        int matches = 0;
        foreach (var code in source) {
            if (code.Calls(containsItem)) {
                code.opcode = OpCodes.Call;
                code.operand = containsUnlockedItem;
                matches++;
            }
            yield return code;
        }
        // Only a single ContainsItem call is expected in Stack All. Any other number throws.
        if (matches != 1) {
            throw new InvalidOperationException("StackAll chest lookup changed; expected one match");
        }
    }
}

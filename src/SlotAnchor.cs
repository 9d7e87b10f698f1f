/*
 * Reserves inventory slots by mapping "x,y" keys to required item identities, removing reserved
 * slots from quick-stack candidate lists and checking which item may occupy a slot. Reservations
 * round-trip through versioned text: Encode writes "1|" plus sorted key:Base64 entries, and Decode
 * rebuilds a RuleBook or throws on malformed input. Startup installs the core, then quick-stack
 * hooks only for the exact supported version.
 */
using System;
using System.Collections.Generic;

namespace SlotAnchor;

public static class QuickStackProtection
{
    /// <summary>
    /// Removes, in place, every candidate whose coordinates (read through the x and y selectors)
    /// name a reserved slot; an empty rule book leaves the list untouched.
    /// </summary>
    public static void Filter<T>(List<T> candidates, RuleBook rules, Func<T, int> x, Func<T, int> y)
    {
        if (candidates == null || rules.Slots.Count == 0)
            return;
        candidates.RemoveAll(item => rules.Locked(x(item), y(item)));
    }
}

public sealed class RuleBook
{
    public readonly Dictionary<string, string> Slots = new Dictionary<string, string>();
    /// <summary>
    /// Invariant culture keeps keys such as "3,7" identical to the ones Decode builds, whatever the
    /// locale.
    /// </summary>
    public static string Key(int x, int y) =>
        x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
        y.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public bool Locked(int x, int y) => Slots.ContainsKey(Key(x, y));
    /// <summary>
    /// An unreserved slot accepts any item; a reserved one accepts only the exact stored identity.
    /// </summary>
    public bool Accepts(int x, int y, string item) =>
        !Slots.TryGetValue(Key(x, y), out string required) || required == item;

    /// <summary>
    /// True only when the item is still at its original position and that slot is reserved for
    /// exactly this identity.
    /// </summary>
    public bool MatchesReservedSlot(int x, int y, int originalX, int originalY,
        string identity) =>
        x == originalX && y == originalY && Slots.TryGetValue(Key(x, y), out string required) &&
            required == identity;

    public string Encode()
    {
        List<string> parts = new List<string>();
        foreach(var pair in Slots)
            parts.Add(pair.Key + ":" +
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(pair.Value)));
        // Ordinal sorting removes dependence on dictionary order, so equal rule sets encode to
        // equal text.
        parts.Sort(StringComparer.Ordinal);
        return "1|" + string.Join(";", parts);
    }

    public static RuleBook Decode(string text)
    {
        RuleBook book = new RuleBook();
        if(string.IsNullOrEmpty(text))
            return book;
        if(!text.StartsWith("1|")) throw new FormatException("Unknown slot rules version");
        foreach(string part in text.Substring(2).Split(';'))
        {
            // Skipping empty parts lets "1|" alone decode to an empty book.
            if(part.Length == 0) continue;
            int separator = part.IndexOf(':');
            // A result below 1 rejects both a missing colon and an empty coordinate section.
            if(separator < 1) throw new FormatException("Invalid rule");
            string[] coords = part.Substring(0, separator).Split(',');
            int x, y;
            if(coords.Length != 2 || !int.TryParse(coords[0], out x) ||
               !int.TryParse(coords[1], out y) || x < 0 || y < 0)
                throw new FormatException("Invalid slot");
            string item = System.Text.Encoding.UTF8.GetString(
                Convert.FromBase64String(part.Substring(separator + 1)));
            if(item.Length == 0) throw new FormatException("Empty item");
            // Keys are rebuilt through Key, so "03,7" is stored as "3,7", and a second entry for
            // that slot makes Dictionary.Add throw.
            book.Slots.Add(Key(x, y), item);
        }
        return book;
    }
}

    public static class StartupPlan
    {
        public const string SupportedQuickStack = "1.4.16";
        public static bool Install(bool hasQuickStack, string version,
            Action installCore, Action installQuickStack)
        {
            // The version check runs before installCore, so a mismatched version installs nothing.
            if(hasQuickStack && version != SupportedQuickStack)
                throw new NotSupportedException("Quick Stack " + version +
                    " is installed; supported version is " + SupportedQuickStack +
                    ". Use that version or disable Quick Stack to run Slot Anchor standalone.");
            installCore();
            if(hasQuickStack) installQuickStack();
            return hasQuickStack;
        }
    }

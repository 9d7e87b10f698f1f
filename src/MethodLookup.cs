/*
 * Finds methods by reflection, requiring one exact name and parameter type list so that each
 * lookup binds to a single known overload.
 */
using System;
using System.Linq;
using System.Reflection;

namespace SlotAnchor;

/// <summary>Pattern-independent lookup that fails unless exactly one overload
/// has the expected parameter list.</summary>
public static class MethodLookup {
    public static MethodInfo Exact(Type type, string name, params string[] parameters) {
        // DeclaredOnly leaves out inherited methods. Parameter types are compared by FullName in
        // their declared order.
        var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(m => m.Name == name && m.GetParameters().Select(p => p.ParameterType.FullName)
                .SequenceEqual(parameters))
            .ToArray();
        // Both zero and several matches throw, and the message names the signature and the number
        // found.
        if (methods.Length != 1) {
            throw new MissingMethodException(type.FullName, name + "(" +
                string.Join(",", parameters) + "): expected one match, found " + methods.Length);
        }
        return methods[0];
    }

    public static MethodInfo[] InventoryLoadMethods(Type inventory) {
        // Returns both Load overloads, the ZPackage one and the ZPackage plus Boolean one. If
        // either is missing, Exact throws.
        return new MethodInfo[] { Exact(inventory, "Load", "ZPackage"),
            Exact(inventory, "Load", "ZPackage", "System.Boolean") };
    }
}

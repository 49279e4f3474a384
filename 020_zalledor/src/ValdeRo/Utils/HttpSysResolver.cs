/*
 * Detects and rewrites HTTP.sys URL reservations that are stored as value names under the
 * UrlAclInfo key in HKEY_LOCAL_MACHINE. Reservations are found by value names containing ":80/" or
 * ":8081/". Resolving renames each matching value to the other port and keeps its data, and
 * reverse swaps the direction. On non-Windows systems, or when the key is absent, the check
 * reports no conflicts and resolving does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ValdeRo.Utils;

public static class HttpSysResolver {
    private const int ConflictedPort = 80;
    private const int ResolvedPort = 8081;
    private const string HttpSysRegistryBindingsPath =
        @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\UrlAclInfo";

    public static bool HasPotentialHttpSysConflicts() {
        var bindings = GetPortBindings(ConflictedPort);

        return bindings.Count > 0;
    }

    public static void ResolveHttpSysConflict(bool reverse = false) {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;

        var conflictPort = reverse ? ResolvedPort : ConflictedPort;
        var newPort = reverse ? ConflictedPort : ResolvedPort;

        using var key = Registry.LocalMachine.OpenSubKey(HttpSysRegistryBindingsPath, true);

        if (key == null) return;

        var bindings = GetPortBindings(conflictPort);

        foreach (var binding in bindings) {
            var value = key.GetValue(binding);

            var newBinding = binding.Replace($":{conflictPort}/", $":{newPort}/");

            // Registry values have no rename operation, so the old value is deleted and its data
            // is written under the new name.
            key.DeleteValue(binding);

            key.SetValue(newBinding, value);
        }
    }

    private static List<string> GetPortBindings(int port) {
        var portBindings = new List<string>();

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return portBindings;

        using var key = Registry.LocalMachine.OpenSubKey(HttpSysRegistryBindingsPath);

        if (key == null) return portBindings;

        var valueNames = key.GetValueNames();

        // The match needs both the colon and the trailing slash, so ":8080/" does not count as
        // port 80.
        var bindings = valueNames.Where(x => x.Contains($":{port}/"));

        portBindings.AddRange(bindings);

        return portBindings;
    }
}

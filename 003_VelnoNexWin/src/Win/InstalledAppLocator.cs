/*
 * Finds an application's executable path from a JSON spec, then brings that application to the
 * front or starts it. Find caches the result of Discover for 15 seconds in a process-wide
 * concurrent dictionary, keyed by the spec's exact JSON text. Discover checks these sources in
 * order: explicit paths, App Paths registry entries, Uninstall entries in both hives and both
 * registry views, running processes, and last the host's own executable when the spec sets "self".
 * Open reads a JSON argument holding a path and an optional name. It activates the host window or
 * an existing window for that path, or else starts the file through the shell, and it reports
 * failures through MainWindow.Announce.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace VelnoNex.Win;

public static class InstalledAppLocator
{
    /// <summary>
    /// The key is the raw JSON text, so two specs with the same content but different whitespace or
    /// property order get separate entries. Empty results are cached too, so a missing app is not
    /// searched for again until its entry is 15 seconds old.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime At, string Path)> Cache = new();

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Any spec that is not an object returns an empty string without using the cache. An entry 14
    /// seconds old is returned as is; at 15 seconds or more, Discover runs again and overwrites the
    /// entry.
    /// </summary>
    public static string Find(JsonElement spec)
    {
        if (spec.ValueKind != JsonValueKind.Object) return "";
        var raw = spec.GetRawText();
        if (Cache.TryGetValue(raw, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromSeconds(15))
            return hit.Path;
        var found = Discover(spec);
        // If several callers miss at the same moment, each runs Discover and the last write wins.
        Cache[raw] = (DateTime.UtcNow, found);
        return found;
    }

    /// <summary>
    /// A parse error or a non-string property leaves path or name empty. An empty path ends in the
    /// not-found announcement, so malformed arguments never throw out of Open.
    /// </summary>
    public static void Open(string? args)
    {
        string path = "", name = "";
        try
        {
            // Null or blank arguments are parsed as an empty object instead of failing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(args) ? "{}" : args);
            var root = doc.RootElement;
            if (root.TryGetProperty("path", out var p)) path = p.GetString() ?? "";
            if (root.TryGetProperty("name", out var n)) name = n.GetString() ?? "";
        }
        catch { }
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            MainWindow.Announce("没有找到这个应用的安装位置");
            return;
        }
        // Example: path C:\Apps\Foo\foo.exe with no name gives the name "foo", which is used in
        // the failure message.
        if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(path);

        try
        {
            // When the target is this program's own executable, the existing main window is
            // restored and activated and no second copy is started.
            if (SamePath(path, Environment.ProcessPath))
            {
                var window = Application.Current?.MainWindow;
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    window.Show();
                    window.Activate();
                }
                return;
            }

            // Processes are first matched by file name without extension, then narrowed to those
            // with a main window whose main module path equals the target. Reading MainModule can
            // throw for some processes, and those count as non-matches.
            var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path))
                .FirstOrDefault(process =>
                {
                    try { return process.MainWindowHandle != IntPtr.Zero && SamePath(process.MainModule?.FileName, path); }
                    catch { return false; }
                });
            if (process != null && process.MainWindowHandle != IntPtr.Zero)
            {
                // An already running instance is restored and brought to the foreground, and no
                // duplicate is launched.
                ShowWindowAsync(process.MainWindowHandle, 9);
                SetForegroundWindow(process.MainWindowHandle);
                return;
            }

            // UseShellExecute hands the file to the shell, and the started program's working
            // directory is set to its own folder.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) ?? "" });
        }
        catch (Exception ex)
        {
            MainWindow.Announce("打开" + name + "失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Every source returns at the first file that exists, so an explicit path always beats
    /// registry hits. The running-process scan is reached only when no registry entry resolves.
    /// </summary>
    private static string Discover(JsonElement spec)
    {
        var names = Strings(spec, "registry_names");
        var exeNames = Strings(spec, "exe_names");
        foreach (var item in Strings(spec, "paths"))
        {
            // Entries may be quoted or contain %VARS%. Surrounding quotes are removed first, then
            // the variables are expanded, and then existence is checked.
            var path = Environment.ExpandEnvironmentVariables(item.Trim().Trim('"'));
            if (File.Exists(path)) return path;
        }
        foreach (var exe in exeNames)
        {
            var path = FindAppPath(exe);
            if (path.Length > 0) return path;
        }
        // Per-user entries are tried before machine-wide ones, and the 64-bit view before the
        // 32-bit view.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                var path = FindUninstall(hive, view, names, exeNames);
                if (path.Length > 0) return path;
            }

        // The program's own process is skipped here, so the host can only be returned through the
        // explicit self flag below.
        var currentProcessId = Environment.ProcessId;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == currentProcessId) continue;
                // exe_names entries are compared without their extension, so "foo.exe" matches a
                // process named foo.
                if (!exeNames.Any(x => string.Equals(Path.GetFileNameWithoutExtension(x), process.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var path = process.MainModule?.FileName ?? "";
                if (File.Exists(path)) return path;
            }
            catch { }
            finally { process.Dispose(); }
        }

        // The self flag is the last resort; Truthy accepts true, a nonzero integer, "1" or "true".
        if (Truthy(spec, "self"))
        {
            var current = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(current) && File.Exists(current)) return current;
        }
        return "";
    }

    /// <summary>
    /// Reads the default value of the App Paths key named after the exe, which may be quoted or
    /// hold environment variables. A registry error moves on to the next hive and view.
    /// </summary>
    private static string FindAppPath(string exe)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                var path = NormalizeExe(key?.GetValue("") as string);
                if (File.Exists(path)) return path;
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// Scans every Uninstall subkey whose DisplayName contains any of the names, ignoring case
    /// (Contains already covers the Equals test). An empty names list matches nothing. For a match,
    /// DisplayIcon is tried first, then each exe name inside InstallLocation.
    /// </summary>
    private static string FindUninstall(RegistryHive hive, RegistryView view, List<string> names, List<string> exeNames)
    {
        var roots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };
        foreach (var root in roots)
        {
            // An exception anywhere under one root abandons that root's remaining subkeys and
            // moves on to the next root.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var rootKey = baseKey.OpenSubKey(root);
                if (rootKey == null) continue;
                foreach (var sub in rootKey.GetSubKeyNames())
                {
                    using var key = rootKey.OpenSubKey(sub);
                    if (key == null) continue;
                    var display = Convert.ToString(key.GetValue("DisplayName")) ?? "";
                    if (!names.Any(name => display.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                                           display.Contains(name, StringComparison.OrdinalIgnoreCase))) continue;
                    // DisplayIcon can end in a ",index" suffix, which NormalizeExe removes.
                    var icon = NormalizeExe(key.GetValue("DisplayIcon") as string);
                    if (File.Exists(icon)) return icon;
                    var loc = Environment.ExpandEnvironmentVariables((Convert.ToString(key.GetValue("InstallLocation")) ?? "").Trim().Trim('"'));
                    if (loc.Length == 0) continue;
                    foreach (var exe in exeNames)
                    {
                        var candidate = Path.Combine(loc, exe);
                        if (File.Exists(candidate)) return candidate;
                    }
                }
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// Examples: "\"C:\A B\a.exe\" -x" gives C:\A B\a.exe; C:\A\a.exe,0 gives C:\A\a.exe; null or
    /// blank gives an empty string. A value that opens with a quote and has no closing quote keeps
    /// its leading quote.
    /// </summary>
    private static string NormalizeExe(string? raw)
    {
        var line = Environment.ExpandEnvironmentVariables((raw ?? "").Trim());
        if (line.Length == 0) return "";
        if (line.StartsWith('"'))
        {
            var end = line.IndexOf('"', 1);
            if (end > 1) line = line.Substring(1, end - 1);
        }
        else
        {
            var comma = line.LastIndexOf(',');
            if (comma > 0) line = line.Substring(0, comma);
            line = line.Trim().Trim('"');
        }
        return line;
    }

    /// <summary>
    /// Accepts a single string or an array, skipping non-string items. Blank values and exact
    /// duplicates are dropped, so ["a","a"," "] yields ["a"], while values that differ only in case
    /// are both kept.
    /// </summary>
    private static List<string> Strings(JsonElement spec, string key)
    {
        var output = new List<string>();
        try
        {
            if (!spec.TryGetProperty(key, out var element)) return output;
            if (element.ValueKind == JsonValueKind.String) output.Add(element.GetString() ?? "");
            else if (element.ValueKind == JsonValueKind.Array)
                foreach (var item in element.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String) output.Add(item.GetString() ?? "");
        }
        catch { }
        return output.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
    }

    /// <summary>
    /// GetInt32 throws for numbers like 1.5 or values beyond the int range, and the catch turns
    /// that into false.
    /// </summary>
    private static bool Truthy(JsonElement spec, string key)
    {
        try
        {
            if (!spec.TryGetProperty(key, out var element)) return false;
            return element.ValueKind == JsonValueKind.True ||
                   (element.ValueKind == JsonValueKind.Number && element.GetInt32() != 0) ||
                   (element.ValueKind == JsonValueKind.String && (element.GetString() == "1" ||
                    string.Equals(element.GetString(), "true", StringComparison.OrdinalIgnoreCase)));
        }
        catch { return false; }
    }

    /// <summary>
    /// Full paths are compared ignoring case, so relative and absolute forms of the same file
    /// match. If GetFullPath throws, the raw strings are compared instead.
    /// </summary>
    private static bool SamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }
}

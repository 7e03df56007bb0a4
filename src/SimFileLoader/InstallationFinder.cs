/*
 * Finds StepMania installations on this machine. Find collects candidate paths from the caller's
 * hint, the application's folder and its parent, running StepMania processes, Windows uninstall
 * registry entries, and every immediate subfolder of a few common install parents. Resolve then
 * accepts a candidate only when a StepMania.exe and a Songs folder both exist. The accepted
 * installations are merged by root folder, ignoring case, and sorted.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;

namespace SimFileLoader {
internal static class InstallationFinder {
    public static Installation Resolve(string candidate) {
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        try {
            // Surrounding quotes are stripped and environment variables expanded so registry
            // values resolve. For example, "C:\SM5\Program\StepMania.exe" loses the .exe step to
            // give C:\SM5\Program, then the Program step to give the root C:\SM5.
            var root = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate.Trim('"')));
            if (string.Equals(Path.GetExtension(root), ".exe", StringComparison.OrdinalIgnoreCase))
                root = Path.GetDirectoryName(root);
            if (string.Equals(Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)), "Program", StringComparison.OrdinalIgnoreCase))
                root = Path.GetDirectoryName(root);
            // The executable is looked for under Program first, then directly in the root.
            var exe = Path.Combine(root, "Program", "StepMania.exe");
            if (!File.Exists(exe)) exe = Path.Combine(root, "StepMania.exe");
            if (!File.Exists(exe) || !Directory.Exists(Path.Combine(root, "Songs"))) return null;
            // A missing file version leaves an empty version in the label. Any exception, such as
            // one from invalid path characters, makes the candidate count as no installation.
            var version = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
            return new Installation { Root = root.TrimEnd(Path.DirectorySeparatorChar), Label = "StepMania " + version + " — " + root };
        } catch { return null; }
    }

    public static List<Installation> Find(string hint) {
        var roots = new List<string> { hint, AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)) };
        // Reading MainModule can throw for processes this one cannot inspect; those are skipped,
        // and each Process is disposed.
        foreach (var p in Process.GetProcessesByName("StepMania")) using (p) try { roots.Add(p.MainModule.FileName); } catch { }
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            try {
                using (var bases = RegistryKey.OpenBaseKey(hive, view))
                using (var uninstall = bases.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
                    // The continue skips to the next registry view; the using blocks still dispose
                    // their keys.
                    if (uninstall == null) continue;
                    foreach (var name in uninstall.GetSubKeyNames())
                        try { using (var key = uninstall.OpenSubKey(name)) {
                            if (key == null || Convert.ToString(key.GetValue("DisplayName")).IndexOf("StepMania", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            roots.Add(Convert.ToString(key.GetValue("InstallLocation")));
                            // DisplayIcon values often end in an icon index, as in
                            // "C:\SM\StepMania.exe,0". The regex removes that suffix. Missing
                            // values become empty strings, which Resolve rejects.
                            roots.Add(Regex.Replace(Convert.ToString(key.GetValue("DisplayIcon")), @",\s*-?\d+$", "").Trim('"'));
                        } } catch (SecurityException) { } catch (UnauthorizedAccessException) { }
                }
            } catch (SecurityException) { } catch (UnauthorizedAccessException) { }
        // Each subfolder of these parents becomes a candidate, whatever its name.
        foreach (var parent in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"C:\Games", @"C:\SM5" })
            try { if (Directory.Exists(parent)) roots.AddRange(Directory.GetDirectories(parent)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        var results = new Dictionary<string, Installation>(StringComparer.OrdinalIgnoreCase);
        // A later candidate with the same root replaces an earlier one.
        foreach (var root in roots) { var found = Resolve(root); if (found != null) results[found.Root] = found; }
        return results.Values.OrderBy(x => x.Root, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
}

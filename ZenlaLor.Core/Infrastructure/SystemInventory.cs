/*
 * Builds a deduplicated list of existing executable and library files that Windows starts or has
 * running, and reports a diagnostic for each source that fails or cannot be resolved. Sources are
 * running processes, services and their ServiceDll values, drivers, Run/RunOnce and Winlogon
 * registry values, startup folders including shortcut targets, and scheduled tasks. Each raw
 * command string goes through ResolveCommand, which turns it into the file paths that exist. Read
 * runs the collection on the caller's thread, while Stream runs it on a background task and passes
 * results through a queue. COM objects obtained through late binding are freed with Release as
 * soon as each is done.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using App.Security;
using Microsoft.Win32;
using ZenlaLor.Core;

namespace ZenlaLor.Infrastructure;

public static partial class SystemInventory
{
    /// <summary>Materializes the inventory for callers that need an in-memory list.</summary>
    public static IReadOnlyList<string> Read(Action<Finding> report, CancellationToken token)
    {
        // Collect runs synchronously, so diagnostics reach report on the caller's thread while
        // values are gathered.
        List<string> values = [];
        Collect(values.Add, report, token);
        return values;
    }

    /// <summary>Streams inventory values and diagnostics while a background task collects them.</summary>
    public static IEnumerable<(string? Value, Finding? Diagnostic)> Stream(CancellationToken token)
    {
        // Each queued tuple carries either a value or a diagnostic, never both, in the order
        // Collect produced them.
        BlockingCollection<(string?, Finding?)> queue = [];
        Task task = Task.Run(() =>
        {
            try
            {
                Collect(value => queue.Add((value, null)), diagnostic => queue.Add((null, diagnostic)), token);
            }
            finally
            {
                // Completing in finally ends the consuming loop even when Collect throws; without
                // it the consumer would block forever.
                queue.CompleteAdding();
            }
        });

        // Because this is an iterator, the background task starts only on the first MoveNext;
        // cancelling the token stops the wait with OperationCanceledException.
        foreach ((string? value, Finding? diagnostic) in queue.GetConsumingEnumerable(token))
        {
            yield return (value, diagnostic);
        }

        // After the queue drains, this rethrows any exception from the background task, such as
        // cancellation inside Collect, to the enumerating caller.
        task.GetAwaiter().GetResult();
    }

    private static void Collect(Action<string> emit, Action<Finding> report, CancellationToken token)
    {
        // The set is shared by every source, so a path found by several sources is emitted once,
        // compared case-insensitively.
        HashSet<string> found = new(StringComparer.OrdinalIgnoreCase);
        void ReportFound(string? value)
        {
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(value)) return;
            // One command can yield several files, e.g. a rundll32 line gives both rundll32.exe
            // and the DLL it names.
            List<string> resolved = ResolveCommand(value).ToList();
            if (resolved.Count == 0)
                report(new(value, "system-inventory", AnalysisErrors.UnresolvedPersistenceCommand, null, 0, null));
            foreach (string resolvedPath in resolved)
            {
                // The cap is checked before each add, so the set never exceeds 100,000 entries,
                // and every later value reports the limit instead of emitting.
                if (found.Count >= 100_000)
                {
                    report(new(resolvedPath, "system-inventory", AnalysisErrors.InventoryLimitReached, null, 0, null));
                    return; // Preserve the initial 100k values rather than filtering expensive later ingest.
                }
                // Add returns false for a path already seen, which suppresses the duplicate emit.
                if (found.Add(resolvedPath))
                    emit(resolvedPath);
            }
        }
        void ReportError(string context, Exception ex) => report(new(context, "system-inventory", AnalysisErrors.PersistenceEnumerationFailed + ": " + ex.Message, null, 0, null));
        // Recursive walk that owns the folder it is given and releases it in finally, even when
        // the depth guard returns early.
        void WalkFolder(dynamic folder, int depth)
        {
            try
            {
                // The root is depth 0, so at most 33 folder levels are read.
                if (depth > 32)
                {
                    report(new("Task Scheduler", "system-inventory", "Task folder depth limit reached", null, 0, null));
                    return;
                }
                // Task Scheduler collections are 1-based; flag 1 asks for hidden tasks as well.
                dynamic tasks = folder.GetTasks(1);
                try
                {
                    for (int index = 1; index <= tasks.Count; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        dynamic? task = null;
                        dynamic? definition = null;
                        dynamic? actions = null;
                        try
                        {
                            task = tasks.Item(index);
                            definition = task.Definition;
                            actions = definition.Actions;
                            for (int actionIndex = 1; actionIndex <= actions.Count; actionIndex++)
                            {
                                dynamic action = actions.Item(actionIndex);
                                try
                                {
                                    // Action type 0 is an executable action; the path is quoted so
                                    // the quoted-text pattern in ResolveCommand still extracts it
                                    // when it contains spaces.
                                    if ((int)action.Type == 0)
                                        ReportFound("\"" + (string)action.Path + "\" " + (string)action.Arguments);
                                    else
                                        report(new("Task Scheduler task", "system-inventory", "Non-executable task action skipped", null, 0, null));
                                }
                                finally { Release(action); }
                            }
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException) { ReportError("Task Scheduler task", ex); }
                        finally { Release(actions); Release(definition); Release(task); }
                    }
                }
                finally { Release(tasks); }
                // Subfolders are walked only after this folder's task list has been released.
                dynamic subfolders = folder.GetFolders(0);
                try
                {
                    for (int index = 1; index <= subfolders.Count; index++)
                        WalkFolder(subfolders.Item(index), depth + 1);
                }
                finally { Release(subfolders); }
            }
            finally { Release(folder); }
        }

        // Processes without a readable ExecutablePath are reported as needing privileges, except
        // IDs 0 to 4, which covers the idle and System processes.
        QueryWmi(
            "SELECT ProcessId,Name,ExecutablePath,CommandLine FROM Win32_Process",
            row =>
            {
                string? value = row.GetValueOrDefault("ExecutablePath") as string;
                if (!string.IsNullOrWhiteSpace(value)) ReportFound(value);
                else if (Convert.ToUInt32(row.GetValueOrDefault("ProcessId")) > 4) report(new("Win32_Process:" + row.GetValueOrDefault("Name"),
                    "system-inventory", AnalysisErrors.ServiceCommandRequiresPrivileges, null, 0, null));
                string? commandLine = row.GetValueOrDefault("CommandLine") as string;
                // For shells and script hosts the full command line is also resolved, so scripts
                // or DLLs named in their arguments are inventoried.
                if (value is not null && new[] { "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe" }
                        .Contains(Path.GetFileName(value), StringComparer.OrdinalIgnoreCase))
                    ReportFound(commandLine);
            }, ReportError, token);
        QueryWmi(
            "SELECT Name,PathName FROM Win32_Service",
            row =>
            {
                // Both the service's image path and, for services hosted in a shared process, the
                // ServiceDll under the service's Parameters key are resolved; the 64-bit view
                // reads the native key from a 32-bit process.
                ReportFound(row.GetValueOrDefault("PathName") as string);
                string? name = row.GetValueOrDefault("Name") as string;
                using RegistryKey services = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? parameters = services.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name + @"\Parameters");
                ReportFound(parameters?.GetValue("ServiceDll") as string);
            }, ReportError, token);
        QueryWmi("SELECT PathName FROM Win32_SystemDriver", row => ReportFound(row.GetValueOrDefault("PathName") as string), ReportError, token);
        // Reads Run and RunOnce values, the comma-separated Winlogon Userinit, Shell and Taskman
        // values, and AppInit_DLLs from one hive root.
        static void CollectRunEntries(RegistryKey root, Action<string?> reportValue)
        {
            foreach (string path in new[] { @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\RunOnce" })
            {
                using RegistryKey? run = root.OpenSubKey(path);
                if (run is not null) foreach (string name in run.GetValueNames()) reportValue(run.GetValue(name) as string);
            }
            using RegistryKey? winlogon = root.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Winlogon");
            foreach (string name in new[] { "Userinit", "Shell", "Taskman" })
                foreach (string value in (winlogon?.GetValue(name) as string ?? string.Empty).Split(','))
                    reportValue(value);
            using RegistryKey? windowsRoot = root.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows");
            reportValue(windowsRoot?.GetValue("AppInit_DLLs") as string);
        }

        // Reading both views covers keys redirected for 32-bit programs; entries that appear in
        // both views are removed by the shared set.
        RegistryView[] views = [RegistryView.Registry64, RegistryView.Registry32];
        foreach (RegistryView view in views)
        {
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
                    CollectRunEntries(root, ReportFound);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { ReportError(@"Registry Run keys " + hive, ex); }
            }
        }
        // Each startup file is reported itself, and for .lnk files the target and arguments are
        // reported as well; a failure skips the rest of that folder only.
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
        {
            try
            {
                string path = Environment.GetFolderPath(folder);
                if (!Directory.Exists(path)) continue;
                foreach (string file in Directory.EnumerateFiles(path))
                {
                    ReportFound(file);
                    if (Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        (string target, string arguments) = ReadShortcut(file);
                        ReportFound(target);
                        ReportFound(arguments);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { ReportError(@"Startup shortcut directories", ex); }
        }
        // Connect with no arguments uses the local machine and current user; the walk starts at
        // the root folder.
        object? scheduler = null;
        try
        {
            scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
            dynamic service = scheduler;
            service.Connect();
            WalkFolder(service.GetFolder("\\"), 0);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ReportError(@"Task Scheduler", ex); }
        finally { Release(scheduler); }
    }

    /// <summary>
    /// Runs a WQL query against root\cimv2 on the local machine and hands each result object to
    /// visit as a dictionary of the selected columns. The phase text is updated after each step and
    /// prefixed to the query in the reported error.
    /// </summary>
    private static void QueryWmi(
        string query,
        Action<IReadOnlyDictionary<string, object?>> visit,
        Action<string, Exception> report,
        CancellationToken token)
    {
        object? locator = null;
        object? services = null;
        object? results = null;
        string phase = "creating WbemScripting.SWbemLocator";
        try
        {
            locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator")!)!;
            phase = "constructing WbemScripting.SWbemLocator";
            services = ((dynamic)locator).ConnectServer(".", @"root\cimv2");
            phase = "connecting to CIM via WbemScripting.SWbemLocator";
            // Flag 16 asks WMI to return immediately and deliver results while enumerating.
            results = ((dynamic)services!).ExecQuery(query, "WQL", 16);
            phase = "executing CIM query";
            // Column names are cut from the query text, e.g. "SELECT Name,PathName FROM
            // Win32_Service" gives Name and PathName, so queries must keep this exact shape with
            // no spaces in the column list.
            string[] requested = query[7..query.IndexOf(" FROM ", StringComparison.Ordinal)].Split(',');
            foreach (object item in (System.Collections.IEnumerable)results!)
            {
                object? properties = null;
                // A failing row is reported and skipped, so enumeration continues with the next
                // row.
                try
                {
                    token.ThrowIfCancellationRequested();
                    properties = ((dynamic)item).Properties_;
                    Dictionary<string, object?> row = new();
                    foreach (string column in requested)
                    {
                        dynamic property = ((dynamic)properties!).Item(column, 0);
                        try
                        {
                            object? value = property.Value;
                            // DBNull becomes null so callers' "as string" casts yield null rather
                            // than failing.
                            row[column] = value is DBNull ? null : value;
                        }
                        finally { Release(property); }
                    }
                    visit(row);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { report(query, ex); }
                finally { Release(properties); Release(item); }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { report(phase + ": " + query, ex); }
        finally { Release(results); Release(services); Release(locator); }
    }

    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the object, so a released object must
    /// not be used again; null and non-COM values are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }

    /// <summary>
    /// Captures the text inside each pair of double quotes.
    /// </summary>
    [GeneratedRegex("\"([^\"]+)\"")]
    private static partial Regex Quoted();
    /// <summary>
    /// Opens an existing shortcut through WScript.Shell and returns its target and arguments; COM
    /// objects are released even when reading throws, and the exception propagates.
    /// </summary>
    public static (string Target, string Arguments) ReadShortcut(string path)
    {
        object? shell = null, shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            shortcut = ((dynamic)shell).CreateShortcut(path);
            string target = (string)((dynamic)shortcut!).TargetPath;
            string arguments = (string)((dynamic)shortcut!).Arguments;
            return (target, arguments);
        }
        finally
        {
            Release(shortcut);
            Release(shell);
        }
    }
    /// <summary>
    /// Expands environment variables, normalises slashes and NT-style prefixes, builds candidate
    /// fragments, and returns the full paths of those that exist as files.
    /// </summary>
    public static IEnumerable<string> ResolveCommand(string command)
    {
        string text = Environment.ExpandEnvironmentVariables(command.Trim()).Replace('/', '\\');
        string systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The slice keeps the trailing backslash, e.g. "\SystemRoot\system32\x.sys" becomes
        // "C:\Windows\system32\x.sys" when the Windows folder is C:\Windows.
        if (text.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) text = systemRoot + text[11..];
        // Strips the NT object prefix, e.g. "\??\C:\x.sys" becomes "C:\x.sys".
        if (text.StartsWith(@"\??\", StringComparison.Ordinal)) text = text[4..];
        if (text.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase)) text = Path.Combine(systemRoot, text);
        // Candidates are the whole text, each quoted part, the text through the first ".exe", and
        // each space- or quote-separated token cut at its first comma, e.g.
        // "shell32.dll,Control_RunDLL" gives "shell32.dll".
        List<string> commands = [text];
        foreach (Match match in Quoted().Matches(text)) commands.Add(match.Groups[1].Value);
        int executableEnd = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (executableEnd >= 0) commands.Add(text[..(executableEnd + 4)].Trim('"'));
        commands.AddRange(text.Split([' ', '"'], StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split(',')[0]));
        HashSet<string> resolved = new(StringComparer.OrdinalIgnoreCase);
        foreach (string candidate in commands)
        {
            // Fragments with wildcards or line breaks, and \Device\ paths, are never probed.
            if (candidate.IndexOfAny(['\r', '\n', '*', '?']) >= 0 ||
                   candidate.StartsWith(@"\Device\", StringComparison.Ordinal)) continue;
            // Relative names are probed under System32 first, then under the Windows folder.
            IEnumerable<string> probes = Path.IsPathRooted(candidate)
                ? [candidate]
                : [Path.Combine(systemRoot, "System32", candidate), Path.Combine(systemRoot, candidate)];
            foreach (string probe in probes)
            {
                // Existence is checked on the mapped path, but the unmapped full path is what gets
                // returned; fragments that are not valid paths throw ArgumentException and are
                // skipped.
                try { if (File.Exists(SystemPathRedirector.MapToNativeSystemPath(probe))) resolved.Add(Path.GetFullPath(probe)); }
                catch (ArgumentException) { /* Ignore non-path command fragments. */ }
            }
        }
        // The result can be empty when no candidate exists, which Collect reports as unresolved.
        return resolved;
    }
}

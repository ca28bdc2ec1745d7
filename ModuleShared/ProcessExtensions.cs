/*
 * Finds the parent and child processes of a process and sends console control events to it.
 * GetParent and GetChildren pick an implementation for the running OS. On Linux they run ps
 * through Utilities.GetUtilityOutput with a 5000 ms limit and parse its text. On Windows they
 * query Win32_Process through WMI. Other systems get a logged warning and null or an empty
 * sequence. A failed lookup gives null or skips that process instead of throwing.
 */
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;

namespace ModuleShared;

public static partial class ProcessExtensions
{
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static Process? GetParent_Linux(Process ForProc)
    {
        try
        {
            // With "ppid=" ps prints only the parent PID and no header row, so the output is just
            // that number plus padding.
            var procInfo = Utilities.GetUtilityOutput("ps", $"-o ppid= -p {ForProc.Id}", Environment.CurrentDirectory, null, false, 5000);
            if (string.IsNullOrWhiteSpace(procInfo))
            {
                return null;
            }

            // int.TryParse accepts leading and trailing whitespace, so output like "  812\n"
            // parses to 812; any other text gives null.
            if (!int.TryParse(procInfo, out int parentPID))
            {
                return null;
            }
            return Process.GetProcessById(parentPID);
        }
        catch
        {
            return null; //suppress
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Process? GetParent_Windows(Process ForProc)
    {
        try
        {
            var query = $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {ForProc.Id}";
            using var searcher = new ManagementObjectSearcher("root\\CIMV2", query);
            using var results = searcher.Get();
            using var item = results.GetEnumerator();
            item.MoveNext();
            using var result = item.Current;

            // WMI reports ParentProcessId as a boxed uint32, so it must be unboxed to uint before
            // the int cast.
            uint parentPID = (uint)result["ParentProcessId"];
            return Process.GetProcessById((int)parentPID);
        }
        catch
        {
            return null; //suppress
        }
    }
    /// <summary>
    /// This is an iterator, so ps runs only when the caller starts enumerating, not when
    /// GetChildren returns.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static IEnumerable<Process> GetChildren_Linux(Process ForProc)
    {
        // The output begins with a "PID COMMAND" header row, which the regex rejects because its
        // first group needs digits.
        var data = Utilities.GetUtilityOutput("ps", $"--ppid {ForProc.Id} -o pid,command", Environment.CurrentDirectory, null, false, 5000);
        var lines = data.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            // Only group 1, the PID, is used here; the command groups are captured but ignored.
            var match = ParsePsOutput().Match(line);

            if (!match.Success)
            {
                continue;
            }

            if (!int.TryParse(match.Groups[1].Value, out int pid))
            {
                continue;
            }

            if (pid == 0)
            {
                //skip parent
                continue;
            }

            Process? Proc;
            try
            {
                Proc = Process.GetProcessById(pid);
            }
            catch
            {
                Utilities.DefaultLogger.Warning($"Tried to get information for PID {pid}, but failed.");
                continue;
            }

            if (Proc != null)
            {
                yield return Proc;
            }
        }
    }


    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<Process> GetChildren_Win32(Process ForProc)
    {
        // This query returns each direct child, matched on its ParentProcessID column.
        string Query = $"Select * From Win32_Process Where ParentProcessID={ForProc.Id}";
        using var mos = new ManagementObjectSearcher(Query);

        using var results = mos.Get();
        foreach (var mo in results.OfType<ManagementObject>())
        {
            // Each enumerated object is disposed once the loop moves past it, including when it is
            // skipped.
            using var managementObject = mo;
            if (!int.TryParse(mo["ProcessID"].ToString(), out int pid))
            {
                continue;
            }

            Process? Proc;
            try
            {
                Proc = Process.GetProcessById(pid);
            }
            catch
            {
                // A child that exits between the query and this lookup makes GetProcessById throw,
                // so it is skipped.
                continue; //nosave, suppress
            }

            if (Proc != null)
            {
                yield return Proc;
            }
        }
    }

    /// <summary>
    /// For Linux and Windows the sequence is lazy, and each Process is looked up as it is reached.
    /// </summary>
    public static IEnumerable<Process> GetChildren(this Process ForProc)
    {
        if (OperatingSystem.IsLinux())
        {
            return GetChildren_Linux(ForProc);
        }
        else if (OperatingSystem.IsWindows())
        {
            return GetChildren_Win32(ForProc);
        }
        else
        {
            Utilities.DefaultLogger.Warning("Unsupported OS for process enumeration.");
            return Array.Empty<Process>();
        }
    }

    public static Process? GetParent(this Process ForProc)
    {
        if (OperatingSystem.IsLinux())
        {
            return GetParent_Linux(ForProc);
        }
        else if (OperatingSystem.IsWindows())
        {
            return GetParent_Windows(ForProc);
        }
        else
        {
            Utilities.DefaultLogger.Warning("Unsupported OS for process enumeration.");
            return null;
        }
    }
    /// <summary>
    /// For "  1234 /usr/bin/app --flag", group 1 captures "1234" after the leading spaces, and the
    /// rest of the line falls into the optional command groups.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d+)\s+-?(.+?) ?(?:[: ]+(.+?))?$")]
    private static partial Regex ParsePsOutput();
    public static bool SendWin32CTRL(this Process proc, uint ctrlEvent = 0)
    {
        try
        {
            // A process can be attached to only one console at a time, so our own is freed first.
            // This fails if the target has no console.
            NativeMethods.FreeConsole();
            if (!NativeMethods.AttachConsole((uint)proc.Id))
            {
                return false;
            }

            //disable Ctrl-C invoking our handler to allow our process to continue
            NativeMethods.SetConsoleCtrlHandler(null, true);

            // Process group 0 sends the event to every process on the console just attached; our
            // own handler was turned off above, so this process keeps running.
            bool signalSent = NativeMethods.GenerateConsoleCtrlEvent(ctrlEvent, 0);

            // This process stays attached for one second after raising the event before it frees
            // the console.
            Thread.Sleep(1000);

            // Disconnect from process
            NativeMethods.FreeConsole();

            // Enable Ctrl-C handling
            NativeMethods.SetConsoleCtrlHandler(null, false);
            // The result only says whether the event was generated, not whether the target reacted
            // to it.
            return signalSent;
        }
        catch
        {
            return false;
        }
    }
}

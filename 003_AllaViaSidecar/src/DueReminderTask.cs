using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace AllaVia.Sidecar;

/// <summary>Registers and removes the per-database Windows scheduled task for due reminders.</summary>
internal static class DueReminderTask
{
    /// <summary>Registers the daily task through <c>schtasks</c> from a generated task definition.</summary>
    internal static void Configure(string directory, DueEmailConfiguration config)
    {
        // Every value inserted into the task XML is escaped.
        static string Xml(string text) => SecurityElement.Escape(text);
        // DailyTime must be 24-hour "HH:mm", or ParseExact throws. At 09:00, "07:30" has already
        // passed, so the first run is tomorrow at 07:30.
        DateTime first = DateTime.Today + TimeOnly.ParseExact(config.Settings.DailyTime, "HH:mm").ToTimeSpan();
        if (first <= DateTime.Now) first = first.AddDays(1);
        string arguments = "--due-reminders --state \"" + directory + "\"";
        string xml = $"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.4" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo><Description>Opt-in AllaVia due email through the shop's mail service. PC awake and configuring Windows user signed in.</Description></RegistrationInfo>
  <Triggers><CalendarTrigger><StartBoundary>{first:yyyy-MM-dd'T'HH:mm:ss}</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger></Triggers>
  <Principals><Principal id="Author"><UserId>{Xml(Program.CurrentActor().WindowsSid)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>
  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><Enabled>true</Enabled><WakeToRun>false</WakeToRun><ExecutionTimeLimit>PT20M</ExecutionTimeLimit></Settings>
  <Actions Context="Author"><Exec><Command>{Xml(config.HelperPath)}</Command><Arguments>{Xml(arguments)}</Arguments></Exec></Actions>
</Task>
""";
        string path = Path.Combine(directory, "schedule.xml");
        // Encoding.Unicode matches the UTF-16 declaration in the XML header.
        File.WriteAllText(path, xml, Encoding.Unicode);
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // /F overwrites an existing task of the same name, so saving settings again replaces the
        // schedule.
        foreach (string value in new[] { "/Create", "/TN", DueReminderState.TaskName(directory), "/XML", path, "/F" }) start.ArgumentList.Add(value);
        using var process = Process.Start(start) ?? throw new IOException("Windows Task Scheduler did not start.");
        // Both pipes are drained asynchronously before waiting, so a full output buffer cannot
        // stall schtasks.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After 20 seconds the process is killed and registration is reported as failed.
        if (!process.WaitForExit(20_000)) { process.Kill(); throw new IOException("Windows Task Scheduler did not finish. Check reminder settings before relying on delivery."); }
        Task.WaitAll(output, error);
        if (process.ExitCode != 0) throw new IOException("Windows refused the reminder schedule. Check Task Scheduler and your Windows account; no email was sent.");
    }

    /// <summary>Deletes the task through the Task Scheduler COM service; a missing task is ignored.</summary>
    internal static void Remove(string directory)
    {
        object? service = null;
        object? folder = null;
        try
        {
            service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new IOException("Windows Task Scheduler is unavailable."));
            dynamic s = service!;
            s.Connect();
            folder = s.GetFolder(@"\");
            dynamic tasks = folder!;
            try { tasks.DeleteTask(DueReminderState.TaskName(directory), 0); }
            catch (Exception exception) when (exception.HResult == -2147024894) { /* already absent */ }
        }
        finally
        {
            // The COM objects are released immediately in reverse order of acquisition, even when
            // DeleteTask throws.
            if (folder != null) Marshal.FinalReleaseComObject(folder);
            if (service != null) Marshal.FinalReleaseComObject(service);
        }
    }

    /// <summary>Uninstall path: removes every per-database schedule and saved connection.</summary>
    internal static void RemoveForUninstall(string root)
    {
        string schedules = Path.Combine(root, "DueReminders");
        if (!Directory.Exists(schedules)) return;
        foreach (string directory in Directory.EnumerateDirectories(schedules))
        {
            string name = Path.GetFileName(directory);
            // Only 64-hex folder names, the shape DirectoryFor produces, are touched. Anything
            // else under DueReminders is left alone.
            if (name.Length != 64 || !name.All(Uri.IsHexDigit)) continue;
            // A held lock throws Reminders.Busy. That stops the whole loop, and later databases
            // are not cleaned.
            using var _ = DueReminderState.Lock(directory);
            Remove(directory);
            // File.Delete does not throw when the connection file is already absent.
            File.Delete(DueReminderState.ConfigurationPath(directory));
        }
    }
}

/*
 * Reads and toggles the Enabled flag of one named task in the root Task Scheduler folder, opening
 * a fresh late-bound COM session for each call and releasing it afterwards.
 */
using System.Runtime.InteropServices;

namespace Drariren.Desktop;

// Windows "Starting apps" integration implemented through the documented
// Task Scheduler COM contract.
static class Autostart
{
    internal const string TaskName = @"Drariren Commander Agent";

    /// <summary>
    /// Folder and task stay null if Connect or a lookup throws, so the finally block releases only
    /// the objects that were obtained, children before the service.
    /// </summary>
    static void WithTask(Action<dynamic> action)
    {
        var serviceType = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Планировщик Windows недоступен.");
        dynamic service = Activator.CreateInstance(serviceType)!;
        dynamic? folder = null, task = null;
        try
        {
            service.Connect();
            folder = service.GetFolder(@"\");
            task = folder.GetTask(TaskName);
            action(task);
        }
        finally
        {
            if (task is not null) Marshal.FinalReleaseComObject(task);
            if (folder is not null) Marshal.FinalReleaseComObject(folder);
            Marshal.FinalReleaseComObject(service);
        }
    }

    public static bool Enabled()
    {
        var enabled = false;
        // The lambda writes to a captured local because WithTask returns no value.
        WithTask(task => enabled = task.Enabled);
        return enabled;
    }

    public static void Set(bool value) => WithTask(task => task.Enabled = value);
}

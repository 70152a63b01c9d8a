/// <summary>
/// Sets process-wide Windows Forms defaults: visual styles, GDI text rendering and system-aware DPI
/// scaling, before any form is created. On net48 the DPI mode is the DpiAwareness entry of
/// App.config, which Windows Forms applies when it first loads, so it too precedes any form.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
/// <summary>
/// Starts the controller: one per user, answering on PipeName. It also serves the agent's updater
/// as the atomic file replacement command.
/// </summary>
static class Program
{
    /// <summary>
    /// The install folder: the exe with the icons, runtime/node.exe, app/dist/drariren-agent/cli.js
    /// and installer/setup.ps1.
    /// </summary>
    internal static readonly string InstallRoot = AppContext.BaseDirectory;
    internal const string PipeName = "Drariren.Commander.Desktop";

    /// <summary>
    /// --atomic-replace DESTINATION TEMPORARY swaps the file in and exits with 0, or with 1 and the
    /// message on standard error. --background is the autostart task's start, hidden in the tray.
    /// If a controller already answers on the pipe, a normal start asks it to show its window and a
    /// background start just ends.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        if (args.FirstOrDefault() == "--atomic-replace")
        {
            try { Drariren.Desktop.AtomicReplace.Execute(args[1], args[2]); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        var background = args.Contains("--background");
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.InOut);
            client.Connect(500);
            if (!background) { using var writer = new StreamWriter(client) { NewLine = "\n" }; writer.WriteLine("REVEAL"); }
            return 0;
        }
        catch (TimeoutException) { }
        catch (IOException) { }
        ApplicationConfiguration.Initialize();
        Application.Run(new Drariren.Desktop.MainWindow(background));
        return 0;
    }
}

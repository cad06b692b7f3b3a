using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using App;
using App.Efb;
using App.Text;
using Xunit;

/// <summary>The program as a whole: started as its own process, and its tray driven as the start builds it (under Xvfb).</summary>
[Collection("program folders")]
public class StartTests
{
    [Fact]
    public void TheProgramStartsWritesItsLogAndRunsTheTrayWithoutAHub()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "App.exe");
        var layout = new FolderLayout(AppContext.BaseDirectory);
        // Deleting the old log means the loop below only sees lines from this run, so a stale hub
        // line cannot end the wait at once.
        if (File.Exists(layout.Log)) File.Delete(layout.Log);
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        string log = "";
        // Polls every 100 ms, up to 100 times (about 10 s), until the log reports that no hub was
        // found.
        for (int i = 0; i < 100 && !log.Contains(StringTable.HubUnavailable()); i++)
        {
            Thread.Sleep(100);
            if (File.Exists(layout.Log)) log = File.ReadAllText(layout.Log);
        }
        // The extra second checks that the program keeps running after finding no hub.
        Thread.Sleep(1000);
        bool running = !program.HasExited;
        if (running) program.Kill();
        // If the program ended by itself, its standard error becomes the failure message.
        Assert.True(running, program.HasExited ? program.StandardError.ReadToEnd() : "");
        Assert.Contains(StringTable.StartLogLine() + App.UpdateChecker.Shown, log);
        Assert.Contains(StringTable.HubUnavailable(), log);
    }

    [Fact]
    public void TheTrayShowsTheStatusTogglesTheCrewAndQuits()
    {
        AppHost.Folders = new FolderLayout(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        string settingsPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        bool enabled = true, exited = false;
        var toggles = new List<bool>();
        string? status = null;
        Exception? failure = null;
        TrayAppContext? tray = null;
        var ready = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            try
            {
                tray = new TrayAppContext(() => "crew status", () => false, Path.GetTempPath(), new Settings(), settingsPath, () => exited = true, false, false)
                {
                    IsEnabled = () => enabled,
                    IsStopped = () => false,
                    SetEnabled = value => { toggles.Add(value); enabled = value; },
                };
                // The menu items are private fields read by reflection, so renaming them breaks
                // this test.
                ToolStripMenuItem Item(string name) => (ToolStripMenuItem)typeof(TrayAppContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
                tray.RefreshMenus();
                status = Item("statusItem").Text;
                Item("enableItem").PerformClick();
                // Set before Application.Run blocks, so the test thread can go on while the tray
                // runs.
                ready.Set();
                Application.Run(tray);
            }
            catch (Exception e)
            {
                failure = e;
                // Also set on failure, so the wait returns at once instead of after 30 s.
                ready.Set();
            }
        });
        // Windows Forms needs a single-threaded apartment on its UI thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ready.Wait(TimeSpan.FromSeconds(30)));
        Assert.Null(failure);
        // Ends Application.Run so the UI thread can be joined; the exit callback sets exited.
        tray!.RequestExit();
        Assert.True(ui.Join(TimeSpan.FromSeconds(30)));
        Assert.Equal("crew status", status);
        Assert.Equal([false], toggles);
        Assert.True(exited);
    }
}

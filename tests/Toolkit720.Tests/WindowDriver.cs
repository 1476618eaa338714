using System.Reflection;

namespace Toolkit720.Tests;

/// <summary>
/// Runs the main window as Program does (persistent mode, its own log), on a thread with a message
/// loop, in a local data folder of the test's, and lets a test click it, read its state and answer its
/// dialogs. Needs an X display. All windows share one thread: Mono's WindowsFormsSynchronizationContext
/// posts every await's continuation to the thread that first used it, so a later thread's awaits hang.
/// </summary>
internal sealed class WindowDriver : IDisposable
{
    private static readonly Lazy<Control> UiThread = new(() =>
    {
        // A cold Mono process spends longer than the window's 1.1 s probe limit compiling the network
        // code on its first use; one read of a stand-in device through the same classes warms it.
        // On the pool, so that no continuation waits for the test's own synchronization context.
        string warm = WindowJobsTests.Device("managed").Address;
        Task.Run(async () =>
        {
            using var control = new DeviceControl();
            await control.IdentifyAsync(warm, CancellationToken.None);
            await MinerProtocol.ReadOnlyAsync(warm, 10_000, CancellationToken.None);
        }).Wait();
        Control marshal = null!;
        using var ready = new ManualResetEventSlim();
        Exception? failed = null;
        var thread = new Thread(() =>
        {
            try { marshal = new Control(); marshal.CreateControl(); }
            catch (Exception error) { failed = error; }
            finally { ready.Set(); }
            if (failed == null) Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        if (failed != null) throw new InvalidOperationException("the window thread did not start", failed);
        return marshal;
    });
    private readonly string? previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? previousPath = Environment.GetEnvironmentVariable("PATH");
    private MainForm form = null!;
    private Form[] earlier = [];

    public WindowDriver(params string[] ranges)
    {
        DataFolder = Path.Combine(Path.GetTempPath(), "t720-window-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        ToolkitLanguage.Set("en");
        if (ranges.Length > 0)
            FleetPreferences.Save([new FleetGroup("Test", [.. ranges.Select(range => new ScanRange(true, range))])]);
        Log = ToolkitLog.Open(ToolkitLog.DirectoryPath, out _)!;
        // An xdg-open first on the PATH that records what the window hands it, one line each.
        string bin = Directory.CreateDirectory(Path.Combine(DataFolder, "bin")).FullName, script = Path.Combine(bin, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{OpenedFile}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x '{script}'")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + previousPath);
        using var shown = new ManualResetEventSlim();
        UiThread.Value.Invoke(() =>
        {
            earlier = [.. Application.OpenForms.Cast<Form>()];
            form = new MainForm(false, false, null, false, Log, null);
            form.Shown += (_, _) => shown.Set();
            form.Show();
        });
        Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "the window did not open");
    }

    public string DataFolder { get; }
    public ToolkitLog Log { get; }
    /// <summary>What the window handed xdg-open, in order.</summary>
    public string[] Opened => File.Exists(OpenedFile) ? File.ReadAllLines(OpenedFile) : [];
    private string OpenedFile => Path.Combine(DataFolder, "opened");

    /// <summary>
    /// Runs on the window's thread. Fails rather than waits for ever when the action does not return,
    /// as when a click in it opens a modal dialog of its own.
    /// </summary>
    public T Ui<T>(Func<T> action)
    {
        if (!form.InvokeRequired) return action();
        Task<T> task = Later(action);
        if (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(30_000))
            throw new TimeoutException("the window's thread did not return within 30 s; open: " + string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
        return task.GetAwaiter().GetResult();
    }
    public void Ui(Action action) => Ui(() => { action(); return true; });

    /// <summary>A private field of the window, by its name in the source.</summary>
    public T Field<T>(string name) => Ui(() => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!);

    /// <summary>Runs on the window's thread through BeginInvoke; the task ends when the action has returned.</summary>
    public Task<T> Later<T>(Func<T> action)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        form.BeginInvoke(() => { try { done.SetResult(action()); } catch (Exception error) { done.SetException(error); } });
        return done.Task;
    }
    public Task Later(Action action) => Later(() => { action(); return true; });

    /// <summary>Clicks without waiting, so that a dialog the click opens can be answered.</summary>
    public void Click(string button) => form.BeginInvoke(() => Field<Button>(button).PerformClick());

    public string Status => Ui(() => Field<Control>("result").Text);

    /// <summary>The devices the window knows, by address, as the FleetDevice records it keeps.</summary>
    public IReadOnlyDictionary<string, object> Fleet => Ui(() =>
    {
        var fleet = (System.Collections.IDictionary)Field<object>("fleet");
        return fleet.Keys.Cast<string>().ToDictionary(ip => ip, ip => fleet[ip]!);
    });

    public static T Property<T>(object record, string name) => (T)record.GetType().GetProperty(name)!.GetValue(record)!;

    public void Until(Func<bool> condition, string what, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"timed out waiting for {what}; status: {Status}; log:\n{string.Join("\n", File.ReadAllLines(Log.FilePath).TakeLast(15))}");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Waits for a modal dialog over the window that is not closing (the one that has a button of that
    /// text, where a dialog may already be open below it), lets the test fill it in on the window's thread, and
    /// hands back its text.
    /// </summary>
    public string Answer(Action<Form> fill, string? button = null, int seconds = 30)
    {
        Form? dialog = null;
        Until(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && !earlier.Contains(f) && f.Visible
            && f.DialogResult == DialogResult.None && (button == null || All<Button>(f).Any(b => b.Text == button))))) != null, "a dialog", seconds);
        return Ui(() => { string text = dialog!.Text + "\n" + string.Join("\n", Texts(dialog)); fill(dialog); return text; });
    }

    /// <summary>A dialog of this test's is still over the window.</summary>
    public bool DialogOpen => Ui(() => Application.OpenForms.Cast<Form>().Any(f => f != form && !earlier.Contains(f) && f.Visible));

    public static IEnumerable<string> Texts(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c.Text }.Concat(Texts(c)));

    public static T Find<T>(Control parent, Func<T, bool>? where = null) where T : Control =>
        All<T>(parent).First(c => where?.Invoke(c) ?? true);

    public static IEnumerable<T> All<T>(Control parent) where T : Control =>
        parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(All<T>(c)));

    public void Dispose()
    {
        // A dialog the test left open would stay over the next test's window.
        UiThread.Value.Invoke(() => { foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && !earlier.Contains(f)).ToArray()) dialog.Close(); });
        if (!form.IsDisposed) Close();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        Environment.SetEnvironmentVariable("PATH", previousPath);
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }

    /// <summary>Clicks a cell of the device's row, as a mouse click on the table does; a dialog it opens keeps the task waiting.</summary>
    public Task ClickCell(string ip, string column) => Later(() =>
    {
        var grid = Field<DataGridView>("devices");
        int row = grid.Rows.Cast<DataGridViewRow>().First(r => r.Tag != null && Property<string>(r.Tag, "Ip") == ip).Index;
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(grid, [new DataGridViewCellEventArgs(grid.Columns[column].Index, row)]);
    });

    /// <summary>Scans the window's ranges and waits for the scan to end with each address in the fleet.</summary>
    public void Scan(params string[] addresses)
    {
        Click("scan");
        Until(() => Field<CancellationTokenSource?>("scanCancellation") != null || Status.StartsWith("Scan complete"), "the scan to start");
        Until(() => Field<CancellationTokenSource?>("scanCancellation") == null && addresses.All(Fleet.ContainsKey), "the scan");
    }

    /// <summary>Asks the window to close, as its close box does; true once it has closed.</summary>
    public bool Close(int seconds = 30)
    {
        form.BeginInvoke(() => form.Close());
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !form.IsDisposed && DateTime.UtcNow < deadline;) Thread.Sleep(100);
        return form.IsDisposed;
    }
}

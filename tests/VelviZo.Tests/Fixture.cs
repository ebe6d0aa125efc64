global using Polyfills;
global using Xunit;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using VelviZo.Distribution;
using VelviZo.Publisher;
using VelviZo.Setup;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelviZo.Tests;

/// <summary>A temporary folder with a publisher key, and releases signed through the publisher stand-in.</summary>
public sealed class Fixture : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "velvizo-tests-" + Guid.NewGuid().ToString("N"));
    public readonly ReleaseKey Key;
    public Fixture(params string[] origins) =>
        Key = ReleasePublisher.CreateKeys(Keys, origins.Length > 0 ? origins : ["https://updates.vendor.example"]);
    public string Keys => Path.Combine(Folder, "keys");
    public string KeysFile => Path.Combine(Keys, "keys.json");
    public string Root => Path.Combine(Folder, "root");
    public ReleaseTrust Trust(Func<DateTimeOffset>? clock = null) => new([Key], "subscriber", clock);
    public ReleaseInstallation Installation(string? root = null, Action<InstallStep>? checkpoint = null) => new(root ?? Root, Trust(), checkpoint);

    /// <summary>Publishes an app folder holding the given files into Folder/releases/sequence.</summary>
    public VerifiedRelease Publish(long sequence, params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(App(sequence), path))!);
            File.WriteAllText(Path.Combine(App(sequence), path), text);
        }
        return ReleasePublisher.Publish(Keys, App(sequence), Output(sequence), sequence, "1." + sequence);
    }

    /// <summary>Publishes the example client (examples/Velvizo) with a setup file of its own.</summary>
    public VerifiedRelease PublishClient(long sequence)
    {
        Directory.CreateDirectory(App(sequence));
        foreach (var file in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory).Where(path =>
            Path.GetFileName(path) is "Velvizo.exe" or "Velvizo.exe.config" or "VelviZo.Distribution.dll" or "Microsoft.Bcl.AsyncInterfaces.dll" ||
            Path.GetFileName(path).StartsWith("System.", StringComparison.Ordinal)))
            File.Copy(file, Path.Combine(App(sequence), Path.GetFileName(file)));
        return Publish(sequence, ("VelviZo.Setup.exe", "setup " + sequence));
    }
    string App(long sequence) => Path.Combine(Folder, "apps", sequence.ToString());
    public string Output(long sequence) => Path.Combine(Folder, "releases", sequence.ToString());
    public string Manifest(long sequence) => Path.Combine(Output(sequence), "release.json");
    public string Package(long sequence) => Path.Combine(Output(sequence), "client.zip");
    public Task<InstallationState> Install(VerifiedRelease release, ReleaseInstallation? installation = null) =>
        (installation ?? Installation()).InstallAsync(release.Envelope, Package(release.Manifest.Sequence));
    public string AppFolder(string releaseId, string? root = null) => Path.Combine(root ?? Root, "versions", releaseId, "app");
    public string Data(InstallationState state, string? root = null) => Path.Combine(root ?? Root, "data", state.Active.DataId);

    /// <summary>Signs a manifest with the fixture's key.</summary>
    public byte[] Sign(ReleaseManifest manifest) =>
        ReleasePublisher.Sign(Keys, Key.Id, JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    /// <summary>Writes a zip holding the given entries.</summary>
    public string Zip(string name, params (string Path, string Text)[] entries)
    {
        var path = Path.Combine(Folder, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
            using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(text);
        return path;
    }
    public static void CopyTree(string source, string destination)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
    public static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
    public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
}

/// <summary>A static HTTP feed on 127.0.0.1 that serves the files below Folder.</summary>
public sealed class LoopbackFeed : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Origin;
    public string Folder = "";
    public LoopbackFeed()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Origin + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var path = Path.Combine(Folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(path)) { var bytes = File.ReadAllBytes(path); context.Response.OutputStream.Write(bytes, 0, bytes.Length); }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }
    public string Latest => Origin + "/" + ReleasePublisher.FeedPath;
    public void Dispose() => listener.Close();
}

/// <summary>Shows setup windows on one UI thread with its own message loop, as the program runs them.</summary>
sealed class WindowHost : IDisposable
{
    static readonly Control Dispatcher = StartUiThread();
    public readonly SetupWindow Window;
    public WindowHost(Func<SetupWindow> create) => Window = Ui(() =>
    {
        var window = create();
        window.SnapshotMode = true;
        window.Show();
        return window;
    });
    static Control StartUiThread()
    {
        var ready = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var dispatcher = new Control();
            dispatcher.CreateControl();
            ready.SetResult(dispatcher);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }
    public T Ui<T>(Func<T> read) => (T)Dispatcher.Invoke(read);
    public T Control<T>(string name) => (T)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Window)!;
    public string Text(string label) => Ui(() => Control<Control>(label).Text);

    /// <summary>Runs a private async method of the window on the UI thread.</summary>
    public Task Call(string method)
    {
        var done = new TaskCompletionSource<bool>();
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            try { await (Task)typeof(SetupWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Window, null)!; done.SetResult(true); }
            catch (Exception error) { done.SetException(error); }
        }));
        return done.Task;
    }
    public void Dispose() => Ui(() => { if (!Window.IsDisposed) Window.Close(); return 0; });
}

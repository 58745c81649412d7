using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EndToEnd.Tests;

/// <summary>Starts the project's programs (the scene host and the server stand-in) as the README
/// does, from their build output, and collects what they print.</summary>
public sealed class ProgramRun : IDisposable
{
    /// <summary>
    /// Found once by walking up from the assembly folder to the solution file; every program path
    /// is built under it.
    /// </summary>
    private static readonly string Root = FindRoot();
    // This assembly sits in tests/EndToEnd.Tests/bin/<Configuration>/<framework>/.
    private static readonly string Configuration =
        new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    private ProgramRun(string project, IEnumerable<string> args, IDictionary<string, string>? env)
    {
        var dll = Path.Combine(Root, "stubs", project, "bin", Configuration, "net10.0", project + ".dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        foreach (var a in args) info.ArgumentList.Add(a);
        // These entries are added to the inherited environment, replacing any variable of the same
        // name.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) info.Environment[k] = v;
        _process = new Process { StartInfo = info };
        // Both handlers run on reader threads, possibly at once, so every append and every read of
        // the buffer takes its lock. A null line marks the end of a stream and is skipped.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        // Asynchronous reading can only begin after Start; without these two calls the handlers
        // never fire.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>A scene through stubs/GodotHost: `GodotHost &lt;Scene&gt; [Member=Value …]`, with
    /// user:// in a fresh folder.</summary>
    public static ProgramRun Scene(string scene, string? serverUrl = null, params string[] settings)
    {
        // Each run gets its own new temporary folder, so files saved by an earlier run cannot
        // satisfy a later test's check.
        var env = new Dictionary<string, string> { ["GODOT_USER_DIR"] = Directory.CreateTempSubdirectory("e2e-user").FullName };
        if (serverUrl != null) env["GAME_SERVER_URL"] = serverUrl;
        return new ProgramRun("GodotHost", [scene, .. settings], env);
    }

    /// <summary>The server stand-in on a free port of 127.0.0.1, once it listens.</summary>
    public static ProgramRun Server(out string url)
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped again so the
        // server can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var server = new ProgramRun("GameServer", ["--urls", url], null);
        server.WaitFor("listening", TimeSpan.FromSeconds(60));
        return server;
    }

    /// <summary>Waits for the program to exit; returns its exit code.</summary>
    public int Exit(TimeSpan timeout)
    {
        // The timed wait gives up with all output so far in the message. The untimed wait that
        // follows returns once the redirected streams are drained, so Output is complete before
        // the caller reads it.
        if (!_process.WaitForExit(timeout)) throw new TimeoutException($"still running after {timeout}:\n{Output}");
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void WaitFor(string text, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        // Polls every 100 ms over everything printed so far, so text printed before the call also
        // counts. It fails early if the program exits without printing the text.
        while (!Output.Contains(text))
        {
            if (_process.HasExited || DateTime.UtcNow > end) throw new TimeoutException($"no '{text}':\n{Output}");
            Thread.Sleep(100);
        }
    }

    public bool Running => !_process.HasExited;

    public void Dispose()
    {
        // Child processes are killed too, so a scene or server still running when a test fails
        // does not outlive it.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }

    private static string FindRoot()
    {
        // Climbs parent folders until one holds the solution file; if none does, Parent turns null
        // and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "WorldOfDalnozoCraft.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

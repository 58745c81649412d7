extern alias server;
using System.Text.RegularExpressions;
using Godot;
using Microsoft.AspNetCore.Builder;
using WorldOfDalnozoCraft.Ui;
using GameServerApp = server::GameServer.GameServerApp;

namespace WorldOfDalnozoCraft.Tests;

/// <summary>
/// The main scene as the host runs it: a server stand-in on a free 127.0.0.1 port named by
/// GAME_SERVER_URL, a scene tree stepped frame by frame on the test's thread, and one Main in its
/// root. Input, the tree's queues and the environment are process-wide, so the tests that use it
/// share one collection that runs alone.
/// </summary>
public sealed class MainFixture : IDisposable
{
    private const double Frame = 1.0 / 60.0;
    private readonly StringWriter _serverConsole = new();
    private readonly WebApplication _server;
    private readonly string _userDir = Path.Combine(Path.GetTempPath(), "wodc-main-tests-" + Guid.NewGuid().ToString("N"));

    public MainFixture()
    {
        System.Environment.SetEnvironmentVariable("GODOT_USER_DIR", _userDir);
        _server = Task.Run(() => GameServerApp.StartAsync("http://127.0.0.1:0", TextWriter.Synchronized(_serverConsole), "--admins", Email)).GetAwaiter().GetResult();
        System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", _server.Urls.First());
        Tree = new SceneTree();
        Main = new Main();
        OnTreeThread(() => Tree.Root.AddChild(Main));
        LogIn("Ada");
    }

    public SceneTree Tree { get; }
    public Main Main { get; }
    public Hud Hud => Main.GetChildren().OfType<Hud>().Single();
    public string Email { get; } = $"ada-{Guid.NewGuid():N}@example.com";

    /// <summary>Runs <paramref name="action"/> with the tree's context current, as the host does, so the
    /// game's awaits come back between frames.</summary>
    public void OnTreeThread(Action action)
    {
        SynchronizationContext.SetSynchronizationContext(Tree.SynchronizationContext);
        action();
    }

    /// <summary>Steps frames until <paramref name="done"/> holds; at most 15 s.</summary>
    public void RunUntil(Func<bool> done, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            OnTreeThread(() => Tree.RunFrame(Frame));
            if (done()) return;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"not within 15 s: {what}");
            Thread.Sleep(5);
        }
    }

    public void RunFrames(int count)
    {
        for (var i = 0; i < count; i++) OnTreeThread(() => Tree.RunFrame(Frame));
    }

    /// <summary>A key pressed as the keyboard sends it, held for <paramref name="frames"/> frames, then
    /// released for one.</summary>
    public void PressKey(Key key, int frames = 1)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true });
        RunFrames(frames);
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = false });
        RunFrames(1);
    }

    public void Click(Button button) => OnTreeThread(() => button.EmitSignal(BaseButton.SignalName.Pressed));

    /// <summary>Every live node below <paramref name="node"/>, depth first.</summary>
    public static IEnumerable<Node> Descendants(Node node) =>
        node.GetChildren().Where(c => !c.IsQueuedForDeletion()).SelectMany(c => Descendants(c).Prepend(c));

    public static Button ButtonNamed(Node under, string text) =>
        Descendants(under).OfType<Button>().Single(b => b.Text == text);

    /// <summary>Logs in on the login screen as a player does (email, the code from the server's
    /// console, a new character, Play) and waits for the world's welcome.</summary>
    public void LogIn(string characterName)
    {
        AuthScreen auth = null!;
        RunUntil(() => (auth = Main.GetChildren().OfType<AuthScreen>().FirstOrDefault(a => !a.IsQueuedForDeletion())!) != null, "login screen");
        var codesBefore = CodesFor(Email).Count;
        Descendants(auth).OfType<LineEdit>().Single(f => f.PlaceholderText == "you@example.com").Text = Email;
        Click(ButtonNamed(auth, "Send me a code"));
        RunUntil(() => CodesFor(Email).Count > codesBefore && Descendants(auth).OfType<Button>().Any(b => b.Text == "Enter"), "login code");
        Descendants(auth).OfType<LineEdit>().Single(f => f.PlaceholderText == "6-digit code").Text = CodesFor(Email)[^1];
        Click(ButtonNamed(auth, "Enter"));
        RunUntil(() => Descendants(auth).OfType<Label>().Any(l => l.Text.StartsWith("Welcome, ")), "character select");
        Descendants(auth).OfType<LineEdit>().Single(f => f.PlaceholderText == "Character name").Text = characterName;
        Click(ButtonNamed(auth, "Create Character"));
        Label row = null!;
        RunUntil(() => (row = Descendants(auth).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith(characterName + "  —"))!) != null, "new character in the roster");
        Click(ButtonNamed(row.GetParent(), "Play"));
        RunUntil(() => Hud.Visible && Main.DebugPlayer != null, "welcome into the world");
    }

    private List<string> CodesFor(string email) =>
        Regex.Matches(_serverConsole.ToString(), $@"Login code for {Regex.Escape(email)}: (\d{{6}})").Select(m => m.Groups[1].Value).ToList();

    public void Dispose()
    {
        Tree.Quit();
        _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        if (Directory.Exists(_userDir)) Directory.Delete(_userDir, true);
    }
}

[CollectionDefinition("main scene", DisableParallelization = true)]
public sealed class MainSceneCollection : ICollectionFixture<MainFixture>;

/*
 * Runs an unattended end-to-end check of the login and connect flow against a local server. The
 * async _Ready logs in a fresh account, creates and selects a character, and then opens the game
 * socket. The socket event handlers only set the welcome and tick flags; on welcome they also send
 * one move. _PhysicsProcess polls the socket each frame, checks both flags, and counts down a
 * timeout. FinishAndQuit ends the run once, with exit code 0 on success and 1 on failure.
 */
using System;
using Godot;
using WorldOfDalnozoCraft.Net.Protocol;

namespace WorldOfDalnozoCraft.Net.Test;

/// <summary>
/// Headless smoke test: logs an account in, creates a character, then drives a socket through
/// the whole connect handshake and prints what it sees. It exits the process on success or
/// failure so it can run unattended.
/// </summary>
public partial class Phase1SmokeTest : Node
{
    [Export] public string HttpBaseUrl { get; set; } = "http://127.0.0.1:8420";
    [Export] public string WsBaseUrl   { get; set; } = "ws://127.0.0.1:8420";

    private AccountClient _account = null!;
    private GameSocket _socket = null!;
    private bool _welcomeReceived;
    private bool _tickReceived;
    /// <summary>
    /// Timeout budget in seconds, counted down by physics delta. It already runs while _Ready is
    /// still awaiting the HTTP calls.
    /// </summary>
    private double _secondsLeft = 20.0;
    /// <summary>
    /// Guards FinishAndQuit, which can be reached from _Ready's error paths and from every later
    /// physics frame before the quit takes effect.
    /// </summary>
    private bool _finished;

    public override async void _Ready()
    {
        GD.Print("=== Phase 1 smoke test starting ===");
        // The millisecond timestamp makes the email different on each run, so every run works with
        // a new account.
        var email = $"godot-phase1-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}@example.com";

        _account = new AccountClient(HttpBaseUrl);
        try
        {
            var account = await _account.LoginForTestAsync(email);
            GD.Print($"login OK, email={account.Email}, characters={account.Characters.Count}");

            var created = await _account.CreateCharacterAsync("Phase1Bot", "warrior", "#4287f5", null);
            GD.Print($"character created: id={created.Id} name={created.Name}");

            var selected = await _account.SelectCharacterAsync(created.Id);
            GD.Print($"character selected: {selected.Name}");

            // Hook the socket events BEFORE connecting so no WELCOME/TICK is missed.
            _socket = new GameSocket();
            _socket.OnWelcome += msg =>
            {
                _welcomeReceived = true;
                GD.Print($"WELCOME received: id={msg.Id} roster={msg.Roster.Count} mobs={msg.Mobs.Count} " +
                         $"blockDeltas={msg.BlockDeltas.Count} placedBlocks={msg.PlacedBlocks.Count} " +
                         $"worldTime={msg.WorldTime:F3} gear={msg.Gear.Count} skillPoints={msg.SkillPoints}");
                // The health sent is the selected character's MaxHealth.
                _socket.SendMove(WorldKernel.Village.SpawnX, 15.0, WorldKernel.Village.SpawnZ, 0.0, selected.MaxHealth);
                GD.Print("sent move{21.5,15,21.5}");
            };
            _socket.OnTick += msg =>
            {
                if (_tickReceived) return; // only print the first tick
                _tickReceived = true;
                GD.Print($"TICK received: roster={msg.Roster.Count} mobs={msg.Mobs.Count} worldTime={msg.WorldTime:F3}");
            };
            _socket.OnError += err => GD.PrintErr("server error: " + err.Message);
            _socket.OnDisconnected += () => GD.Print("socket disconnected");

            // A non-Ok result here means the connect failed at once. Later failures show up only
            // as a missing welcome or tick, which ends in the timeout.
            var connectError = _socket.Connect(WsBaseUrl, _account.Token!);
            if (connectError != Error.Ok)
            {
                GD.PrintErr($"WS connect failed immediately: {connectError}");
                FinishAndQuit(false);
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"smoke test failed: {ex}");
            FinishAndQuit(false);
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // The socket is null until _Ready gets past the account calls, hence the null-conditional
        // call.
        _socket?.Poll();
        _secondsLeft -= delta;
        if (_welcomeReceived && _tickReceived) { FinishAndQuit(true); return; }
        if (_secondsLeft <= 0) { GD.PrintErr($"TIMEOUT - welcomeReceived={_welcomeReceived} tickReceived={_tickReceived}"); FinishAndQuit(false); }
    }

    private void FinishAndQuit(bool success)
    {
        if (_finished) return;
        _finished = true;
        GD.Print(success ? "=== Phase 1 smoke test PASSED ===" : "=== Phase 1 smoke test FAILED ===");
        _socket?.Close();
        // The logout task is discarded and not awaited before Quit.
        _ = _account?.LogoutAsync();
        GetTree().Quit(success ? 0 : 1);
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Godot;
using WorldOfDalnozoCraft.Net.Protocol;

[assembly: InternalsVisibleTo("WorldOfDalnozoCraft.Tests")]

namespace WorldOfDalnozoCraft.Net;

/// <summary>
/// The play connection to the game server.
/// <para>
/// <b>Wire format</b> (the server stand-in speaks exactly this). JSON via System.Text.Json with
/// <see cref="JsonSerializerDefaults.Web"/>: camelCase names, case-insensitive reading, null
/// members may be left out.
/// </para>
/// <para>
/// HTTP (<see cref="AccountClient"/>, base e.g. http://127.0.0.1:8420), authorised by
/// <c>Authorization: Bearer &lt;token&gt;</c>. A refusal is a non-2xx status with body
/// <c>{"error":"&lt;message for the user&gt;"}</c>.
/// POST /auth/start {email} → {} (the server makes a 6-digit code);
/// POST /auth/verify {email, code} → AccountView; POST /auth/test {email} → AccountView (throwaway
/// login, no code); POST /auth/logout → {}; GET /characters → AccountView;
/// POST /characters {name, classId, avatarColor, hair} → Character;
/// POST /characters/{id}/select → Character (it becomes the token's active character for saves and
/// the WebSocket); DELETE /characters/{id} → {};
/// POST /save {level, xp, xpToLevel, maxHealth, maxMana, attack, defense, title, quests, inventory}
/// → {} (stored on the active character). AccountView is {token, email, isAdmin, maxCharacters,
/// characters}; Character carries its quest progress under "quests", so what /save stores comes
/// back on select. lastPlayedAt is Unix milliseconds, colours are "#RRGGBB".
/// </para>
/// <para>
/// WebSocket: ws://host:port/ws?token=&lt;token&gt; (plays the token's active character). Text
/// frames, one JSON object each, each with a string "type". Client → server: the records in
/// Net/Protocol, tagged by their <c>Type</c> (move, blockChange, attack, …, chat, death,
/// adminSpawn). Server → client: the type is this class's event name without "On", first letter
/// lower-cased (welcome, tick, mobUpdate, …, tradeError); the payload's members sit beside
/// "type" at top level, e.g. <c>{"type":"mobDeath","id":"m3"}</c>. welcome.blockDeltas rows
/// are <c>["x,y,z", blockType]</c>.
/// </para>
/// <para>
/// Receiving runs in the background and queues the messages; <see cref="Poll"/>, called every
/// physics frame, raises their events on the caller's thread. A message of an unknown type, or one
/// that does not parse, is reported with <see cref="GD.PushWarning"/> and skipped.
/// </para>
/// </summary>
public sealed class GameSocket
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private readonly ConcurrentQueue<string> _inbox = new();
    // One reader sends, so the socket never sees two sends at once.
    private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private volatile bool _ended;
    private volatile string? _endReason;
    private bool _disconnectRaised;

    public event Action<WelcomeMessage>? OnWelcome;
    public event Action<TickMessage>? OnTick;
    public event Action<MobUpdateMessage>? OnMobUpdate;
    public event Action<MobDeathMessage>? OnMobDeath;
    public event Action<LootAwardMessage>? OnLootAward;
    public event Action<GearUpdateMessage>? OnGearUpdate;
    public event Action<ShopResultMessage>? OnShopResult;
    public event Action<CraftResultMessage>? OnCraftResult;
    public event Action<MobAttackMessage>? OnMobAttack;
    public event Action<MobTelegraphMessage>? OnMobTelegraph;
    public event Action<BossHitMessage>? OnBossHit;
    public event Action<BossPhaseMessage>? OnBossPhase;
    public event Action<BossDefeatedMessage>? OnBossDefeated;
    public event Action<GuardStateMessage>? OnGuardState;
    public event Action<PlayerDamageMessage>? OnPlayerDamage;
    public event Action<TalentUpdateMessage>? OnTalentUpdate;
    public event Action<WorldEventMessage>? OnWorldEvent;
    public event Action<DuelStartMessage>? OnDuelStart;
    public event Action<DuelHitMessage>? OnDuelHit;
    public event Action<DuelEndMessage>? OnDuelEnd;
    public event Action<GuildUpdateMessage>? OnGuildUpdate;
    public event Action<TradeStartMessage>? OnTradeStart;
    public event Action<TradeUpdateMessage>? OnTradeUpdate;
    public event Action<TradeEndMessage>? OnTradeEnd;
    public event Action<BlockChangeRejectedMessage>? OnBlockChangeRejected;
    public event Action<BlockChangeMessage>? OnBlockChange;
    public event Action<HealMessage>? OnHeal;
    public event Action<PlayerJoinMessage>? OnPlayerJoin;
    public event Action<PlayerLeaveMessage>? OnPlayerLeave;
    public event Action<WeatherMessage>? OnWeather;
    public event Action<InviteMessage>? OnDuelRequest;
    public event Action<InviteMessage>? OnPartyInvite;
    public event Action<PartyUpdateMessage>? OnPartyUpdate;
    public event Action<PartyXpMessage>? OnPartyXp;
    public event Action<GuildInviteMessage>? OnGuildInvite;
    public event Action<InviteMessage>? OnTradeRequest;
    public event Action<ChatMessage>? OnChat;
    public event Action<ErrorMessage>? OnError;
    public event Action<ErrorMessage>? OnAbilityError;
    public event Action<ErrorMessage>? OnTalentError;
    public event Action<ErrorMessage>? OnDuelError;
    public event Action<ErrorMessage>? OnPartyError;
    public event Action<ErrorMessage>? OnGuildError;
    public event Action<ErrorMessage>? OnTradeError;
    /// <summary>Raised once, from <see cref="Poll"/>, when the connection has ended or failed.</summary>
    public event Action? OnDisconnected;

    /// <summary>Server → client type → payload class and the event it raises.</summary>
    private static readonly Dictionary<string, (Type Payload, Action<GameSocket, object> Raise)> Handlers = new()
    {
        ["welcome"] = On<WelcomeMessage>((s, m) => s.OnWelcome?.Invoke(m)),
        ["tick"] = On<TickMessage>((s, m) => s.OnTick?.Invoke(m)),
        ["mobUpdate"] = On<MobUpdateMessage>((s, m) => s.OnMobUpdate?.Invoke(m)),
        ["mobDeath"] = On<MobDeathMessage>((s, m) => s.OnMobDeath?.Invoke(m)),
        ["lootAward"] = On<LootAwardMessage>((s, m) => s.OnLootAward?.Invoke(m)),
        ["gearUpdate"] = On<GearUpdateMessage>((s, m) => s.OnGearUpdate?.Invoke(m)),
        ["shopResult"] = On<ShopResultMessage>((s, m) => s.OnShopResult?.Invoke(m)),
        ["craftResult"] = On<CraftResultMessage>((s, m) => s.OnCraftResult?.Invoke(m)),
        ["mobAttack"] = On<MobAttackMessage>((s, m) => s.OnMobAttack?.Invoke(m)),
        ["mobTelegraph"] = On<MobTelegraphMessage>((s, m) => s.OnMobTelegraph?.Invoke(m)),
        ["bossHit"] = On<BossHitMessage>((s, m) => s.OnBossHit?.Invoke(m)),
        ["bossPhase"] = On<BossPhaseMessage>((s, m) => s.OnBossPhase?.Invoke(m)),
        ["bossDefeated"] = On<BossDefeatedMessage>((s, m) => s.OnBossDefeated?.Invoke(m)),
        ["guardState"] = On<GuardStateMessage>((s, m) => s.OnGuardState?.Invoke(m)),
        ["playerDamage"] = On<PlayerDamageMessage>((s, m) => s.OnPlayerDamage?.Invoke(m)),
        ["talentUpdate"] = On<TalentUpdateMessage>((s, m) => s.OnTalentUpdate?.Invoke(m)),
        ["worldEvent"] = On<WorldEventMessage>((s, m) => s.OnWorldEvent?.Invoke(m)),
        ["duelStart"] = On<DuelStartMessage>((s, m) => s.OnDuelStart?.Invoke(m)),
        ["duelHit"] = On<DuelHitMessage>((s, m) => s.OnDuelHit?.Invoke(m)),
        ["duelEnd"] = On<DuelEndMessage>((s, m) => s.OnDuelEnd?.Invoke(m)),
        ["guildUpdate"] = On<GuildUpdateMessage>((s, m) => s.OnGuildUpdate?.Invoke(m)),
        ["tradeStart"] = On<TradeStartMessage>((s, m) => s.OnTradeStart?.Invoke(m)),
        ["tradeUpdate"] = On<TradeUpdateMessage>((s, m) => s.OnTradeUpdate?.Invoke(m)),
        ["tradeEnd"] = On<TradeEndMessage>((s, m) => s.OnTradeEnd?.Invoke(m)),
        ["blockChangeRejected"] = On<BlockChangeRejectedMessage>((s, m) => s.OnBlockChangeRejected?.Invoke(m)),
        ["blockChange"] = On<BlockChangeMessage>((s, m) => s.OnBlockChange?.Invoke(m)),
        ["heal"] = On<HealMessage>((s, m) => s.OnHeal?.Invoke(m)),
        ["playerJoin"] = On<PlayerJoinMessage>((s, m) => s.OnPlayerJoin?.Invoke(m)),
        ["playerLeave"] = On<PlayerLeaveMessage>((s, m) => s.OnPlayerLeave?.Invoke(m)),
        ["weather"] = On<WeatherMessage>((s, m) => s.OnWeather?.Invoke(m)),
        ["duelRequest"] = On<InviteMessage>((s, m) => s.OnDuelRequest?.Invoke(m)),
        ["partyInvite"] = On<InviteMessage>((s, m) => s.OnPartyInvite?.Invoke(m)),
        ["partyUpdate"] = On<PartyUpdateMessage>((s, m) => s.OnPartyUpdate?.Invoke(m)),
        ["partyXp"] = On<PartyXpMessage>((s, m) => s.OnPartyXp?.Invoke(m)),
        ["guildInvite"] = On<GuildInviteMessage>((s, m) => s.OnGuildInvite?.Invoke(m)),
        ["tradeRequest"] = On<InviteMessage>((s, m) => s.OnTradeRequest?.Invoke(m)),
        ["chat"] = On<ChatMessage>((s, m) => s.OnChat?.Invoke(m)),
        ["error"] = On<ErrorMessage>((s, m) => s.OnError?.Invoke(m)),
        ["abilityError"] = On<ErrorMessage>((s, m) => s.OnAbilityError?.Invoke(m)),
        ["talentError"] = On<ErrorMessage>((s, m) => s.OnTalentError?.Invoke(m)),
        ["duelError"] = On<ErrorMessage>((s, m) => s.OnDuelError?.Invoke(m)),
        ["partyError"] = On<ErrorMessage>((s, m) => s.OnPartyError?.Invoke(m)),
        ["guildError"] = On<ErrorMessage>((s, m) => s.OnGuildError?.Invoke(m)),
        ["tradeError"] = On<ErrorMessage>((s, m) => s.OnTradeError?.Invoke(m)),
    };

    private static (Type, Action<GameSocket, object>) On<T>(Action<GameSocket, T> raise) =>
        (typeof(T), (s, m) => raise(s, (T)m));

    /// <summary>True while the connection is open.</summary>
    public bool Connected => _ws?.State == WebSocketState.Open;

    /// <summary>
    /// Starts connecting to <c>{wsBaseUrl}/ws?token=…</c> in the background. Returns
    /// <see cref="Error.Ok"/> once started, or <see cref="Error.InvalidParameter"/> for an address
    /// that is not a ws:// or wss:// URL.
    /// </summary>
    public Error Connect(string wsBaseUrl, string token)
    {
        if (!Uri.TryCreate($"{wsBaseUrl.TrimEnd('/')}/ws?token={Uri.EscapeDataString(token)}", UriKind.Absolute, out var uri)
            || (uri.Scheme != "ws" && uri.Scheme != "wss"))
            return Error.InvalidParameter;
        _ws = new ClientWebSocket();
        _cts = new CancellationTokenSource();
        _ = RunAsync(_ws, uri, _cts.Token);
        return Error.Ok;
    }

    /// <summary>
    /// Raises the events of every message received since the last call, in arrival order, then
    /// <see cref="OnDisconnected"/> once if the connection has ended.
    /// </summary>
    public void Poll()
    {
        while (_inbox.TryDequeue(out var text)) Dispatch(text);
        if (_ended && _inbox.IsEmpty && !_disconnectRaised)
        {
            _disconnectRaised = true;
            if (_endReason != null) GD.PushWarning($"GameSocket: {_endReason}");
            OnDisconnected?.Invoke();
        }
    }

    /// <summary>Sends what is queued, then closes the connection.</summary>
    public void Close()
    {
        _outbox.Writer.TryComplete();
        if (_ws == null || _ws.State != WebSocketState.Open) _cts?.Cancel();
    }

    /// <summary>Raises the event for one received message; an unknown or malformed one is reported and skipped.</summary>
    internal void Dispatch(string text)
    {
        object? payload;
        (Type Payload, Action<GameSocket, object> Raise) handler;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
            {
                GD.PushWarning($"GameSocket: message without a type skipped: {Clip(text)}");
                return;
            }
            if (!Handlers.TryGetValue(type.GetString()!, out handler))
            {
                GD.PushWarning($"GameSocket: unknown message type '{type.GetString()}' skipped");
                return;
            }
            payload = root.Deserialize(handler.Payload, Json);
        }
        catch (JsonException ex)
        {
            GD.PushWarning($"GameSocket: unreadable message skipped ({ex.Message}): {Clip(text)}");
            return;
        }
        if (payload != null) handler.Raise(this, payload);
    }

    private static string Clip(string text) => text.Length <= 200 ? text : text[..200] + "…";

    public void SendMove(double x, double y, double z, double yaw, double health) => Send(new MoveMsg(x, y, z, yaw, health));
    public void SendBlockChange(int x, int y, int z, int blockType) => Send(new BlockChangeMsg(x, y, z, blockType));
    public void SendAttack(string mobId, string tool) => Send(new AttackMsg(mobId, tool));
    public void SendAbility(string abilityId, string? mobId) => Send(new AbilityMsg(abilityId, mobId));
    public void SendGuard() => Send(new GuardMsg());
    public void SendEquip(string itemId, string slot) => Send(new EquipGearMsg(itemId, slot));
    public void SendShopBuy(string vendorId, string itemId, int qty) => Send(new ShopBuyMsg(vendorId, itemId, qty));
    public void SendShopSell(string vendorId, string itemId, int qty) => Send(new ShopSellMsg(vendorId, itemId, qty));
    public void SendCraft(string recipeId) => Send(new CraftMsg(recipeId));
    public void SendSpendTalent(string talentId) => Send(new SpendTalentMsg(talentId));
    public void SendPartyInvite(string targetName) => Send(new PartyInviteMsg(targetName));
    public void SendPartyRespond(string fromId, bool accept) => Send(new PartyRespondMsg(fromId, accept));
    public void SendPartyLeave() => Send(new PartyLeaveMsg());
    public void SendDuelRequest(string targetName) => Send(new DuelRequestMsg(targetName));
    public void SendDuelRespond(string fromId, bool accept) => Send(new DuelRespondMsg(fromId, accept));
    public void SendAttackPlayer(string targetId, string tool) => Send(new AttackPlayerMsg(targetId, tool));
    public void SendGuildInvite(string targetName) => Send(new GuildInviteMsg(targetName));
    public void SendGuildRespond(string fromId, bool accept) => Send(new GuildRespondMsg(fromId, accept));
    public void SendGuildCreate(string name) => Send(new GuildCreateMsg(name));
    public void SendGuildLeave() => Send(new GuildLeaveMsg());
    public void SendGuildDisband() => Send(new GuildDisbandMsg());
    public void SendGuildKick(string targetKey) => Send(new GuildKickMsg(targetKey));
    public void SendGuildPromote(string targetKey) => Send(new GuildPromoteMsg(targetKey));
    public void SendGuildDemote(string targetKey) => Send(new GuildDemoteMsg(targetKey));
    public void SendTradeRequest(string targetName) => Send(new TradeRequestMsg(targetName));
    public void SendTradeRespond(string fromId, bool accept) => Send(new TradeRespondMsg(fromId, accept));
    public void SendTradeOffer(int gold, List<string> itemIds) => Send(new TradeOfferMsg(gold, itemIds));
    public void SendTradeConfirm() => Send(new TradeConfirmMsg());
    public void SendTradeCancel() => Send(new TradeCancelMsg());
    public void SendChat(string text, string channel) => Send(new ChatMsg(text, channel));
    public void SendDeath(string reason) => Send(new DeathMsg(reason));
    public void SendAdminSpawn(string mobType) => Send(new AdminSpawnMsg(mobType));

    /// <summary>Queues the record as one text frame; the background sender writes them in order.</summary>
    private void Send<T>(T message) => _outbox.Writer.TryWrite(JsonSerializer.Serialize(message, Json));

    private async Task RunAsync(ClientWebSocket ws, Uri uri, CancellationToken ct)
    {
        try
        {
            await ws.ConnectAsync(uri, ct);
            using var stopSending = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var sending = SendLoopAsync(ws, stopSending.Token);
            await ReceiveLoopAsync(ws, ct);
            // The server has closed: stop the sender before answering the close, as the socket
            // takes one send at a time.
            stopSending.Cancel();
            try { await sending; } catch (OperationCanceledException) { }
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _endReason = $"connection to {uri.GetLeftPart(UriPartial.Path)} ended: {ex.Message}";
        }
        finally
        {
            _ended = true;
            ws.Dispose();
        }
    }

    /// <summary>Queues each whole text message until the server closes.</summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer.AsMemory(), ct);
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            if (result.MessageType == WebSocketMessageType.Text)
                _inbox.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
        }
    }

    private async Task SendLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        await foreach (var text in _outbox.Reader.ReadAllAsync(ct))
            await ws.SendAsync(Encoding.UTF8.GetBytes(text).AsMemory(), WebSocketMessageType.Text, true, ct);
        // Close() completed the queue: everything queued is out, so close our side.
        if (ws.State == WebSocketState.Open)
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
    }
}

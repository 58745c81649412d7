using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WorldOfDalnozoCraft.Net.Protocol;

namespace WorldOfDalnozoCraft.Net;

/// <summary>
/// The account side of the game server over HTTP: login, the character roster and saving. The
/// token from a login reply is sent as <c>Authorization: Bearer</c> on every later request. A
/// refused request throws an <see cref="HttpRequestException"/> whose Message is the server's
/// <c>error</c> text, which the login screen shows as it is.
/// </summary>
public sealed class AccountClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public string? Token { get; private set; }
    public string Email { get; private set; } = "";
    public bool IsAdmin { get; private set; }

    public AccountClient(string httpBaseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(httpBaseUrl.TrimEnd('/') + "/") };
    }

    /// <summary>Asks the server to mail a 6-digit login code to the address.</summary>
    public Task StartLoginAsync(string email) => SendAsync<JsonElement>(HttpMethod.Post, "auth/start", new { email });

    public async Task<AccountView> VerifyLoginAsync(string email, string code) =>
        Keep(await SendAsync<AccountView>(HttpMethod.Post, "auth/verify", new { email, code }));

    /// <summary>A throwaway login with no code, for automated runs.</summary>
    public async Task<AccountView> LoginForTestAsync(string email) =>
        Keep(await SendAsync<AccountView>(HttpMethod.Post, "auth/test", new { email }));

    public Task<AccountView> RefreshCharactersAsync() => SendAsync<AccountView>(HttpMethod.Get, "characters", null);

    public Task<Character> CreateCharacterAsync(string name, string classId, string avatarColorHex, string? hair) =>
        SendAsync<Character>(HttpMethod.Post, "characters", new { name, classId, avatarColor = avatarColorHex, hair });

    /// <summary>Makes the character the token's active one, for saves and the WebSocket.</summary>
    public Task<Character> SelectCharacterAsync(string characterId) =>
        SendAsync<Character>(HttpMethod.Post, $"characters/{Uri.EscapeDataString(characterId)}/select", null);

    public Task DeleteCharacterAsync(string characterId) =>
        SendAsync<JsonElement>(HttpMethod.Delete, $"characters/{Uri.EscapeDataString(characterId)}", null);

    /// <summary>
    /// Stores the progress object's members (camelCase) on the active character. Its
    /// <c>Quests</c> come back as <see cref="Character.QuestProgress"/> on the next select.
    /// </summary>
    public Task SaveAsync(object progress) => SendAsync<JsonElement>(HttpMethod.Post, "save", progress);

    public async Task LogoutAsync()
    {
        await SendAsync<JsonElement>(HttpMethod.Post, "auth/logout", null);
        Token = null;
    }

    private AccountView Keep(AccountView view)
    {
        Token = view.Token;
        Email = view.Email;
        IsAdmin = view.IsAdmin;
        return view;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");
        if (Token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(ErrorText(text) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
        return JsonSerializer.Deserialize<T>(text, Json)
            ?? throw new HttpRequestException($"{method} /{path}: empty reply");
    }

    /// <summary>The <c>error</c> text of a refusal body, or null when the body has none.</summary>
    private static string? ErrorText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

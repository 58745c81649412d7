using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Systems;

namespace GameServer;

/// <summary>
/// A stored character together with what only the server keeps about it: its owner, its gear and
/// its talent picks. The Character object itself is what select returns and what play changes.
/// </summary>
public sealed class Hero(string email, Character character)
{
    public string Email { get; } = email;
    public Character Character { get; } = character;
    /// <summary>The guild member key, "email::characterId".</summary>
    public string Key => $"{Email}::{Character.Id}";
    public List<OwnedGear> Gear { get; } = new();
    public EquippedSlots Equipped { get; } = new();
    public Dictionary<string, int> Talents { get; } = new();
}

/// <summary>
/// Accounts by email, login codes, bearer tokens and each account's characters. The emailed code
/// is printed on the stand-in's console instead of mailed.
/// </summary>
public sealed partial class Accounts(string[] admins, TextWriter console)
{
    public const int MaxCharacters = 10;
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, List<Hero>> _heroesByEmail = new();
    private readonly Dictionary<string, (string Code, DateTime Expires)> _codes = new();
    private readonly Dictionary<string, Login> _logins = new();

    /// <summary>A token's account and the character it selected last.</summary>
    private sealed class Login(string email)
    {
        public string Email { get; } = email;
        public Hero? Active { get; set; }
    }

    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex HexColor();

    public void StartLogin(string? email)
    {
        var address = Normalize(email);
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _codes[address] = (code, DateTime.UtcNow + CodeLifetime);
        console.WriteLine($"Login code for {address}: {code}");
    }

    public AccountView VerifyLogin(string? email, string? code)
    {
        var address = Normalize(email);
        if (!_codes.TryGetValue(address, out var pending) || pending.Expires < DateTime.UtcNow)
            throw new Refusal("No code is waiting for this email; ask for a new one.", 401);
        if (pending.Code != code?.Trim())
            throw new Refusal("That code is not right.", 401);
        _codes.Remove(address);
        return Open(address);
    }

    /// <summary>The throwaway login of the game's automated runs: no code asked.</summary>
    public AccountView TestLogin(string? email) => Open(Normalize(email));

    public void Logout(string? token)
    {
        if (token != null) _logins.Remove(token);
    }

    public AccountView View(string? token)
    {
        var login = LoginOf(token);
        return new AccountView
        {
            Email = login.Email,
            IsAdmin = admins.Contains(login.Email, StringComparer.OrdinalIgnoreCase),
            MaxCharacters = MaxCharacters,
            Characters = HeroesOf(login.Email).Select(h => h.Character).ToList(),
        };
    }

    public Character Create(string? token, string? name, string? classId, string? avatarColor)
    {
        var heroes = HeroesOf(LoginOf(token).Email);
        name = name?.Trim() ?? "";
        if (name.Length == 0) throw new Refusal("Enter a character name.");
        if (heroes.Any(h => string.Equals(h.Character.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new Refusal($"You already have a character named {name}.");
        if (heroes.Count >= MaxCharacters) throw new Refusal($"You can have at most {MaxCharacters} characters.");
        if (Classes.ByCharacterClass(classId) == null) throw new Refusal("Choose one of the classes.");
        if (avatarColor == null || !HexColor().IsMatch(avatarColor)) throw new Refusal("Choose a colour as #RRGGBB.");
        var character = new Character
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
            Name = name, ClassId = classId, AvatarColor = avatarColor,
            Level = 1, XpToLevel = 100, MaxHealth = 100, MaxMana = 50, Attack = 10, Defense = 2, Gold = 20,
        };
        heroes.Add(new Hero(LoginOf(token).Email, character));
        return character;
    }

    /// <summary>Makes the character the token's active one, for saves and the WebSocket.</summary>
    public Character Select(string? token, string id)
    {
        var login = LoginOf(token);
        login.Active = HeroesOf(login.Email).FirstOrDefault(h => h.Character.Id == id)
            ?? throw new Refusal("No such character.", 404);
        return login.Active.Character;
    }

    public void Delete(string? token, string id)
    {
        var login = LoginOf(token);
        var hero = HeroesOf(login.Email).FirstOrDefault(h => h.Character.Id == id)
            ?? throw new Refusal("No such character.", 404);
        HeroesOf(login.Email).Remove(hero);
        foreach (var other in _logins.Values.Where(l => l.Active == hero)) other.Active = null;
    }

    /// <summary>Stores the player's progress on the active character; the next select returns it.</summary>
    public void Save(string? token, SaveBody body)
    {
        var c = (LoginOf(token).Active ?? throw new Refusal("Select a character first.")).Character;
        (c.Level, c.Xp, c.XpToLevel, c.MaxHealth, c.MaxMana, c.Attack, c.Defense, c.Title) =
            (body.Level, body.Xp, body.XpToLevel, body.MaxHealth, body.MaxMana, body.Attack, body.Defense, body.Title);
        if (body.Quests != null) c.QuestProgress = body.Quests;
        if (body.Inventory != null)
        {
            c.Inventory.Clear();
            foreach (var (item, count) in body.Inventory) c.Inventory[item] = count;
        }
        c.LastPlayedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public Hero? ActiveHero(string? token) => token != null && _logins.TryGetValue(token, out var l) ? l.Active : null;

    public bool IsAdmin(Hero hero) => admins.Contains(hero.Email, StringComparer.OrdinalIgnoreCase);

    /// <summary>The hero with the guild member key "email::characterId", if it still exists.</summary>
    public Hero? HeroByKey(string key) =>
        _heroesByEmail.Values.SelectMany(h => h).FirstOrDefault(h => h.Key == key);

    private AccountView Open(string email)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _logins[token] = new Login(email);
        var view = View(token);
        view.Token = token;
        return view;
    }

    private Login LoginOf(string? token) =>
        token != null && _logins.TryGetValue(token, out var login) ? login : throw new Refusal("Please log in again.", 401);

    private List<Hero> HeroesOf(string email) =>
        _heroesByEmail.TryGetValue(email, out var heroes) ? heroes : _heroesByEmail[email] = new List<Hero>();

    private static string Normalize(string? email)
    {
        var address = email?.Trim().ToLowerInvariant() ?? "";
        var at = address.IndexOf('@');
        return at > 0 && at < address.Length - 1 ? address : throw new Refusal("Enter a valid email address.");
    }
}

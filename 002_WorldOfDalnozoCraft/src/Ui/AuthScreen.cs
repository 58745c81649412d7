/*
 * Runs the game's opening screen: a slowly orbiting backdrop camera, an email-and-code login
 * panel, then a character roster where the player can play, delete or create characters. _Ready
 * builds every node first and only then shows the login panel, because later methods use the
 * fields with null-forgiving access. Login goes from an email submission to StartLoginAsync, then
 * to the code step and VerifyLoginAsync; the AccountView that comes back feeds the roster and the
 * creation limit. Create and delete call the server and then replace _accountView with a fresh
 * roster. Play calls SelectCharacterAsync and hands the result to CharacterChosen subscribers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.Ui;

// Title + character-select screen: log in with an emailed code, then pick a character or create a new one.
public partial class AuthScreen : CanvasLayer
{
    /// <summary>
    /// The one client used for every server call here; it is also passed to CharacterChosen
    /// handlers along with the chosen character.
    /// </summary>
    private readonly AccountClient _account;
    /// <summary>
    /// Raised only after SelectCharacterAsync succeeds; the screen does not hide or free itself
    /// when it fires.
    /// </summary>
    public event Action<AccountClient, Character>? CharacterChosen;

    // Appearance choices offered at character creation.
    private static readonly (string Key, string Label)[] HairOptions =
        { ("none", "No hair"), ("short", "Short"), ("pony", "Ponytail"), ("mohawk", "Mohawk") };
    /// <summary>
    /// Items are added to the colour OptionButton in this order, so the dropdown index is the index
    /// into this array; Hex is what the preview and the server receive.
    /// </summary>
    private static readonly (string Hex, string Label)[] ColorOptions =
        { ("#4287f5", "Blue"), ("#e24444", "Red"), ("#3ecf6b", "Green"), ("#d4af37", "Gold"), ("#a94fd6", "Purple") };
    private static readonly Color GoldTrim = Color.Color8(212, 175, 55);
    /// <summary>
    /// 22.6 is about 16√2, so at the starting angle the camera sits roughly 16 units back from the
    /// centre on both X and Z.
    /// </summary>
    private const double OrbitRadius = 22.6;
    private const float OrbitHeight = 20f;

    // ---- UI nodes / state ----
    private Control? _root;
    private Camera3D? _backdropCamera;
    private Panel? _loginPanel;
    private LineEdit? _emailField;
    private Label? _loginStatus;
    private LineEdit? _codeField;
    private Button? _loginButton;
    private Button? _backButton;
    /// <summary>
    /// Chooses which step DoLoginAsync performs; it is changed only through SetCodeStep.
    /// </summary>
    private bool _awaitingCode;
    /// <summary>
    /// The normalised address the code was sent to; DoVerifyAsync reuses it rather than rereading
    /// the email field.
    /// </summary>
    private string _codeEmail = "";
    private Panel? _selectPanel;
    private Label? _welcomeLabel;
    private VBoxContainer? _rosterList;
    private LineEdit? _newNameField;
    private HBoxContainer? _classCardRow;
    private OptionButton? _hairOption;
    private OptionButton? _colorOption;
    private CharacterPreview? _createPreview;
    private Label? _selectStatus;
    private AccountView? _accountView;
    // Two-tap "are you sure?" flow for deleting a character - first tap arms a confirm state for that row.
    private string? _pendingDeleteId;
    /// <summary>
    /// Used as the class shown in the preview before any class card is clicked.
    /// </summary>
    private string _selectedClassId = "warrior";
    /// <summary>
    /// Atan2(-16, -16) is -3π/4 radians, so the orbit starts at the centre plus about (-16, -16).
    /// </summary>
    private double _orbitAngle = Math.Atan2(-16.0, -16.0);

    public AuthScreen(AccountClient account)
    {
        _account = account;
    }

    public override void _Ready()
    {
        // Canvas layers draw in ascending Layer order, so this UI sits above any layer with a
        // lower number.
        Layer = 20;
        _root = new Control { AnchorRight = 1f, AnchorBottom = 1f };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Ignore the mouse so clicks on empty space fall through to whatever is underneath.
        _root.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(_root);

        BuildBackdropCamera();
        BuildTitleBar();
        BuildLoginPanel();
        BuildSelectPanel();
        // Called last because it sets visibility on both panels, and they must already exist.
        ShowLogin();
    }

    public override void _Process(double delta)
    {
        // Advances 0.05 radians per second, scaled by delta so the speed does not depend on frame
        // rate; a full circle takes about 2π/0.05 ≈ 126 seconds.
        _orbitAngle += delta * 0.05;
        UpdateOrbitCamera();
    }

    // Dedicated current camera for the login/select backdrop, slowly orbiting the scenery.
    private void BuildBackdropCamera()
    {
        // Current = true makes this the active camera of its viewport while the screen is up.
        _backdropCamera = new Camera3D { Current = true };
        AddChild(_backdropCamera);
        UpdateOrbitCamera();
    }

    private void UpdateOrbitCamera()
    {
        var x = WorldKernel.Village.CenterX + OrbitRadius * Math.Cos(_orbitAngle);
        var z = WorldKernel.Village.CenterZ + OrbitRadius * Math.Sin(_orbitAngle);
        // Safe to dereference here because BuildBackdropCamera assigns the camera before its first
        // call, and _Process only runs after _Ready.
        _backdropCamera!.Position = new Vector3((float)x, OrbitHeight, (float)z);
        // The camera looks at (20, 4, 20), the same centre the orbit circles.
        _backdropCamera.LookAt(new Vector3((float)WorldKernel.Village.CenterX, 4f, (float)WorldKernel.Village.CenterZ), Vector3.Up);
    }

    private void BuildTitleBar()
    {
        var bar = new PanelContainer { AnchorLeft = 0f, AnchorRight = 1f, AnchorTop = 0f, CustomMinimumSize = new Vector2(0, 64) };
        bar.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        bar.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.04f, 0.07f, 0.55f),
            BorderColor = GoldTrim,
            BorderWidthBottom = 2,
        });
        _root!.AddChild(bar);

        var title = new Label
        {
            Text = "⚔️  World of DalnozoCraft  —  The Peacebringer's Path",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.AddThemeColorOverride("font_color", GoldTrim);
        title.AddThemeFontSizeOverride("font_size", 22);
        bar.AddChild(title);
    }

    private static StyleBoxFlat PanelStyle() => new()
    {
        BgColor = new Color(0.05f, 0.05f, 0.09f, 0.92f),
        BorderColor = GoldTrim,
        BorderWidthTop = 2, BorderWidthBottom = 2, BorderWidthLeft = 2, BorderWidthRight = 2,
        CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
    };

    private void BuildLoginPanel()
    {
        // All four anchors at 0.5 pin the panel to the screen centre; the offset (-220, -110) is
        // half of 440×220, which centres it.
        _loginPanel = new Panel { AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            Position = new Vector2(-220, -110), CustomMinimumSize = new Vector2(440, 220) };
        _loginPanel.AddThemeStyleboxOverride("panel", PanelStyle());
        _root!.AddChild(_loginPanel);

        var col = new VBoxContainer { Position = new Vector2(24, 20), CustomMinimumSize = new Vector2(392, 180) };
        _loginPanel.AddChild(col);

        col.AddChild(new Label { Text = "Enter Joschiheim", HorizontalAlignment = HorizontalAlignment.Center });

        var hint = new Label { Text = "Email (we send you a 6-digit code - no password needed):" };
        hint.Modulate = new Color(0.7f, 0.75f, 0.85f);
        hint.AutowrapMode = TextServer.AutowrapMode.Word;
        col.AddChild(hint);

        _emailField = new LineEdit { PlaceholderText = "you@example.com" };
        // Enter in the email field, Enter in the code field and the button all call the same
        // method, and its result is discarded; DoLoginAsync catches server errors itself and shows
        // them in the status label.
        _emailField.TextSubmitted += submitted => _ = DoLoginAsync();
        col.AddChild(_emailField);

        _codeField = new LineEdit { PlaceholderText = "6-digit code", Visible = false, MaxLength = 12 };
        _codeField.TextSubmitted += submitted => _ = DoLoginAsync();
        col.AddChild(_codeField);

        _loginButton = new Button { Text = "Send me a code" };
        _loginButton.Pressed += () => _ = DoLoginAsync();
        col.AddChild(_loginButton);

        _backButton = new Button { Text = "Use a different email", Visible = false };
        // Goes back to the email step; _codeEmail keeps the old address until another send
        // succeeds.
        _backButton.Pressed += () => SetCodeStep(false);
        col.AddChild(_backButton);

        _loginStatus = new Label { Text = "" };
        _loginStatus.Modulate = new Color(1f, 0.6f, 0.55f);
        _loginStatus.AutowrapMode = TextServer.AutowrapMode.Word;
        col.AddChild(_loginStatus);
    }

    /// <summary>
    /// Switches the login panel between its email step and its code step: the email is locked while
    /// a code is awaited, the code field is cleared in both directions, and focus moves to the
    /// field the player must type in next.
    /// </summary>
    private void SetCodeStep(bool awaiting)
    {
        _awaitingCode = awaiting;
        _emailField!.Editable = !awaiting;
        _codeField!.Visible = awaiting;
        _backButton!.Visible = awaiting;
        _loginButton!.Text = awaiting ? "Enter" : "Send me a code";
        _codeField.Text = "";
        _loginStatus!.Text = awaiting ? $"We sent a 6-digit code to {_codeEmail}. It can take a minute - look in the spam folder too." : "";
        (awaiting ? _codeField : _emailField).GrabFocus();
    }

    private async Task DoLoginAsync()
    {
        // In the code step, every submit path is routed to verification instead of sending another
        // code.
        if (_awaitingCode)
        {
            await DoVerifyAsync();
            return;
        }

        var email = _emailField!.Text.Trim().ToLowerInvariant();
        // Only a loose check before the server call: "a@b" passes, while "ab" or "a@" fail.
        if (email.Length < 3 || !email.Contains('@'))
        {
            _loginStatus!.Text = "Enter a valid email address.";
            return;
        }

        _loginStatus!.Text = "Sending the code...";
        try
        {
            await _account.StartLoginAsync(email);
            // Stored only after the server accepts the request, so the code-step message names the
            // address that was actually used.
            _codeEmail = email;
            SetCodeStep(true);
        }
        catch (Exception ex)
        {
            _loginStatus!.Text = $"Could not send the code: {ex.Message}";
        }
    }

    private async Task DoVerifyAsync()
    {
        var code = new string(_codeField!.Text.Where(char.IsDigit).ToArray()); // pasted codes sometimes carry spaces - keep only digits
        // For example, "123 456" becomes "123456" and passes, while "12a34" becomes "1234" and is
        // rejected without a server call.
        if (code.Length != 6)
        {
            _loginStatus!.Text = "Please type the 6 numbers from the email.";
            return;
        }

        _loginStatus!.Text = "Checking the code...";
        try
        {
            // On success, the returned view holds the email, the roster and MaxCharacters that
            // ShowSelect and DoCreateAsync read.
            _accountView = await _account.VerifyLoginAsync(_codeEmail, code);
            // Resets the login panel to its email step before it is hidden.
            SetCodeStep(false);
            ShowSelect();
        }
        catch (Exception ex)
        {
            _loginStatus!.Text = $"Login failed: {ex.Message}";
        }
    }

    private void BuildSelectPanel()
    {
        // Centred the same way as the login panel: (-340, -300) is half of 680×600.
        _selectPanel = new Panel { AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            Position = new Vector2(-340, -300), CustomMinimumSize = new Vector2(680, 600) };
        _selectPanel.AddThemeStyleboxOverride("panel", PanelStyle());
        _root!.AddChild(_selectPanel);

        var col = new VBoxContainer { Position = new Vector2(24, 16), CustomMinimumSize = new Vector2(632, 568) };
        _selectPanel.AddChild(col);

        _welcomeLabel = new Label { Text = "" };
        col.AddChild(_welcomeLabel);
        col.AddChild(new HSeparator());

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(632, 260) };
        col.AddChild(scroll);
        _rosterList = new VBoxContainer { CustomMinimumSize = new Vector2(616, 0) };
        scroll.AddChild(_rosterList);

        col.AddChild(new HSeparator());
        col.AddChild(new Label { Text = "Create a new adventurer:" });

        var newRow = new HBoxContainer();
        col.AddChild(newRow);

        var previewFrame = new PanelContainer { CustomMinimumSize = new Vector2(140, 160) };
        newRow.AddChild(previewFrame);
        _createPreview = new CharacterPreview { CustomMinimumSize = new Vector2(140, 160) };
        previewFrame.AddChild(_createPreview);

        var rightCol = new VBoxContainer { CustomMinimumSize = new Vector2(460, 0) };
        newRow.AddChild(rightCol);

        _newNameField = new LineEdit { PlaceholderText = "Character name" };
        rightCol.AddChild(_newNameField);

        _classCardRow = new HBoxContainer();
        rightCol.AddChild(_classCardRow);
        BuildClassCards();

        var appearanceRow = new HBoxContainer();
        rightCol.AddChild(appearanceRow);
        _hairOption = new OptionButton();
        foreach (var (_, label) in HairOptions)
        {
            _hairOption.AddItem(label);
        }
        appearanceRow.AddChild(_hairOption);

        _colorOption = new OptionButton();
        foreach (var (_, label) in ColorOptions)
        {
            _colorOption.AddItem(label);
        }
        // Only the colour updates the preview live; the hair choice has no handler here and is
        // read only when a character is created.
        _colorOption.ItemSelected += _ => _createPreview.SetAvatarColor(SelectedAvatarColorHex());
        appearanceRow.AddChild(_colorOption);

        var createBtn = new Button { Text = "Create Character" };
        createBtn.Pressed += () => _ = DoCreateAsync();
        rightCol.AddChild(createBtn);

        _selectStatus = new Label { Text = "" };
        _selectStatus.Modulate = new Color(1f, 0.6f, 0.55f);
        _selectStatus.AutowrapMode = TextServer.AutowrapMode.Word;
        rightCol.AddChild(_selectStatus);

        // No selection event fires while the panel is built, so the preview is synced to the
        // default class and colour explicitly.
        _createPreview.SetClass(_selectedClassId);
        _createPreview.SetAvatarColor(SelectedAvatarColorHex());
    }

    private void BuildClassCards()
    {
        var group = new ButtonGroup();
        var first = true;
        // The first card starts pressed, and the shared ButtonGroup keeps one card pressed at a
        // time; _selectedClassId changes only when a card is actually clicked.
        foreach (var cls in Classes.All.Values)
        {
            var card = new Button
            {
                Text = $"{cls.Icon}\n{cls.Name}",
                ToggleMode = true,
                ButtonGroup = group,
                ButtonPressed = first,
                CustomMinimumSize = new Vector2(100, 56),
            };
            card.AddThemeColorOverride("font_color", ClassColors.For(cls.Id));
            var classId = cls.Id;
            // classId is copied for each loop pass so every card's closure keeps its own class id.
            card.Pressed += () => { _selectedClassId = classId; _createPreview!.SetClass(classId); };
            _classCardRow!.AddChild(card);
            first = false;
        }
    }

    /// <summary>
    /// Selected is -1 when nothing is chosen; the clamp turns that into index 0, and any
    /// out-of-range value into the last entry.
    /// </summary>
    private string SelectedAvatarColorHex() => ColorOptions[Math.Clamp(_colorOption!.Selected, 0, ColorOptions.Length - 1)].Hex;

    private void ShowLogin()
    {
        _loginPanel!.Visible = true;
        _selectPanel!.Visible = false;
    }

    private void ShowSelect()
    {
        _loginPanel!.Visible = false;
        _selectPanel!.Visible = true;
        // The counts fall back to 0 and 10 when there is no account view, the same defaults the
        // creation guard uses.
        _welcomeLabel!.Text = $"Welcome, {_accountView?.Email} — choose a character ({_accountView?.Characters.Count ?? 0}/{_accountView?.MaxCharacters ?? 10})";
        RebuildRoster();
    }

    private void RebuildRoster()
    {
        // QueueFree removes the old rows at the end of the frame, so they still sit beside the new
        // rows until then.
        foreach (Node child in _rosterList!.GetChildren())
        {
            child.QueueFree();
        }

        if (_accountView == null)
        {
            return;
        }

        // One row per character: a live preview avatar + name/level/class status + Play + Delete. Delete is two-tap
        // (first tap arms a "Confirm delete?" state on that row).
        foreach (var ch in _accountView.Characters)
        {
            var row = new HBoxContainer();
            _rosterList.AddChild(row);

            var previewFrame = new PanelContainer { CustomMinimumSize = new Vector2(56, 64) };
            row.AddChild(previewFrame);
            var preview = new CharacterPreview { CustomMinimumSize = new Vector2(56, 64) };
            previewFrame.AddChild(preview);
            // A character with no class id is shown with the "warrior" model.
            preview.SetClass(ch.ClassId ?? "warrior");
            preview.SetAvatarColor(ch.AvatarColor);

            // Shows the class's display name if it is known, else the raw id, and "No class" when
            // there is no id.
            var className = Classes.ByCharacterClass(ch.ClassId)?.Name ?? ch.ClassId ?? "No class";
            var titleSuffix = string.IsNullOrEmpty(ch.Title) ? "" : $" «{ch.Title}»";
            var lbl = new Label
            {
                Text = $"{ch.Name}{titleSuffix}  —  Lv {ch.Level} {className}  —  🪙{ch.Gold}",
                CustomMinimumSize = new Vector2(360, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.AddChild(lbl);

            var playBtn = new Button { Text = "Play" };
            var characterId = ch.Id;
            playBtn.Pressed += () => _ = DoSelectAsync(characterId);
            row.AddChild(playBtn);

            // The label is derived from _pendingDeleteId on every rebuild, so arming one row shows
            // every other row as plain "Delete".
            var deleteBtn = new Button { Text = _pendingDeleteId == ch.Id ? "Confirm delete?" : "Delete" };
            deleteBtn.Pressed += () => _ = DoDeleteClickAsync(characterId);
            row.AddChild(deleteBtn);
        }
    }

    /// <summary>
    /// Unlike create, this never sets a success colour or message; a successful call raises
    /// CharacterChosen.
    /// </summary>
    private async Task DoSelectAsync(string characterId)
    {
        _selectStatus!.Modulate = new Color(1f, 0.6f, 0.55f);
        _selectStatus.Text = "Entering the world...";
        try
        {
            var ch = await _account.SelectCharacterAsync(characterId);
            CharacterChosen?.Invoke(_account, ch);
        }
        catch (Exception ex)
        {
            _selectStatus!.Text = $"Could not enter with that character: {ex.Message}";
        }
    }

    // Two-tap delete: the first tap arms (button flips to "Confirm delete?"), only the second tap actually deletes
    // and refreshes the roster.
    private async Task DoDeleteClickAsync(string characterId)
    {
        // A tap on a row that is not armed only arms it, moving the armed state away from any
        // previously armed row.
        if (_pendingDeleteId != characterId)
        {
            _pendingDeleteId = characterId;
            RebuildRoster();
            return;
        }

        // Cleared before the server call, so whether the call succeeds or fails, the next tap on
        // any row starts a new confirm cycle.
        _pendingDeleteId = null;
        try
        {
            await _account.DeleteCharacterAsync(characterId);
            // The roster is reloaded from the server rather than edited locally, so counts and
            // rows match the server's state.
            _accountView = await _account.RefreshCharactersAsync();
            ShowSelect();
        }
        catch (Exception ex)
        {
            _selectStatus!.Text = $"Delete failed: {ex.Message}";
        }
    }

    private async Task DoCreateAsync()
    {
        var name = _newNameField!.Text.Trim();
        if (name.Length < 2)
        {
            _selectStatus!.Text = "Enter a character name (2+ characters).";
            return;
        }

        // Client-side limit check against the same fallback of 10 shown in the welcome label; it
        // runs before any server call.
        if ((_accountView?.Characters.Count ?? 0) >= (_accountView?.MaxCharacters ?? 10))
        {
            _selectStatus!.Text = $"Character roster is full.";
            return;
        }

        // Clamped the same way as the colour, so an unselected hair dropdown sends the first key.
        var hair = HairOptions[Math.Clamp(_hairOption!.Selected, 0, HairOptions.Length - 1)].Key;
        var hex = SelectedAvatarColorHex();
        _selectStatus!.Modulate = new Color(1f, 0.6f, 0.55f);
        _selectStatus.Text = "Creating character...";
        try
        {
            await _account.CreateCharacterAsync(name, _selectedClassId, hex, hair);
            _accountView = await _account.RefreshCharactersAsync();
            _newNameField.Text = "";
            // ShowSelect rebuilds the roster but leaves the status label alone, so the green
            // success text set after it stays visible.
            ShowSelect();
            _selectStatus!.Modulate = new Color(0.6f, 1f, 0.65f);
            _selectStatus.Text = $"{name} created! Click Play to enter the world.";
        }
        catch (Exception ex)
        {
            _selectStatus!.Text = $"Could not create character: {ex.Message}";
        }
    }
}

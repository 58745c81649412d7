/*
 * Shows another player as a static body carrying the shared character model, a floating nameplate
 * and a capsule collider, all assembled by Create. Callers set TargetPosition and TargetYaw, and
 * each frame _Process eases the body toward them and passes the measured ground speed to the
 * animator. The guild and gear setters skip work when nothing changed.
 */
using Godot;

namespace WorldOfDalnozoCraft.Entities;

/// <summary>
/// Visual + lightweight collider for a remote player.
/// Position/rotation are interpolated toward TargetPosition/TargetYaw every frame.
/// </summary>
public partial class RemotePlayerInstance : StaticBody3D
{
    public string Id = "";
    public string PlayerName = "";
    public Vector3 TargetPosition;
    public float TargetYaw;

    private CharacterAnimator? _animator;
    private GearProps? _gearProps;
    private Vector3 _lastPos;
    private bool _havePrev;
    private Label3D? _nameplate;
    private string? _guildName;
    private string? _weaponRarity;
    private string? _armorRarity;

    public static RemotePlayerInstance Create(string id, string name, string avatarColorHex)
    {
        var instance = new RemotePlayerInstance { Id = id, PlayerName = name };

        // A class tint of 0 makes the lerp return the plain avatar color, so the null class id
        // does not affect the tint.
        Node3D model = PlayerModel.Create(null, avatarColorHex, 0f);
        instance.AddChild(model);
        // The placeholder capsule has no animator or gear props, so these lookups can leave the
        // fields null; later code guards against that.
        instance._animator = CharacterAnimator.Find(model);
        instance._gearProps = GearProps.Find(model);

        var label = new Label3D
        {
            Text = name,
            Position = new Vector3(0f, 2.05f, 0f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = false,
            FontSize = 28,
            OutlineSize = 8,
            VisibilityRangeEnd = 55f,
            VisibilityRangeEndMargin = 8f,
        };
        label.Modulate = new Color(0.82f, 0.9f, 1f, 1f);
        instance.AddChild(label);
        instance._nameplate = label;

        var col = new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = 0.40f, Height = 1.70f },
            Position = new Vector3(0f, 0.85f, 0f),
        };
        instance.AddChild(col);

        return instance;
    }

    public void SetGuildTag(string guildName)
    {
        // Because _guildName starts as null, a first call with null does nothing, while an empty
        // string still resets the label to the bare name.
        if (guildName == _guildName || _nameplate == null) return;
        _guildName = guildName;
        _nameplate.Text = string.IsNullOrEmpty(guildName) ? PlayerName : $"{PlayerName} <{guildName}>";
    }

    /// <summary>
    /// Shows the weapon and armor rarity this player wears. Only takes effect
    /// on players with gear props, and only re-applies when the rarities change.
    /// </summary>
    public void SetGearRarity(string weaponRarity, string armorRarity)
    {
        if (weaponRarity == _weaponRarity && armorRarity == _armorRarity) return;
        _weaponRarity = weaponRarity;
        _armorRarity = armorRarity;
        _gearProps?.SetGear(weaponRarity, armorRarity);
    }

    public override void _Process(double delta)
    {
        // At 60 fps a delta of about 0.0167 gives t of about 0.13, closing roughly 13% of the gap
        // each frame; a delta of 0.125 s or more snaps straight to the target.
        float t = Mathf.Clamp((float)delta * 8f, 0f, 1f);
        Position = Position.Lerp(TargetPosition, t);
        Vector3 r = Rotation;
        r.Y = Mathf.LerpAngle(r.Y, TargetYaw, t);
        Rotation = r;

        // Real ground speed drives the walk/run blend.
        if (_animator != null && delta > 0.0)
        {
            // Speed comes from the smoothed position, not the target. The first frame only records
            // a baseline, and the delta > 0 check prevents division by zero.
            if (_havePrev) _animator.Speed = (Position - _lastPos).Length() / (float)delta;
            _lastPos = Position;
            _havePrev = true;
        }
    }
}

/*
 * Builds and animates a non-player character as a static physics body. Create assembles a child
 * "Body" node holding either a rigged model from NpcRigs or a figure made of primitive meshes, and
 * adds a name label, a second label for a marker symbol, and a collision capsule. Both the robe
 * tint and the animation phase come from a 32-bit FNV-1a hash of the id, so NPCs with different
 * ids differ slightly in colour and move out of step. Each frame, _Process sways the primitive
 * figure and pulses the glowing orb if one exists.
 */
using Godot;
using WorldOfDalnozoCraft.Entities;

namespace WorldOfDalnozoCraft.World;

public partial class NpcInstance : StaticBody3D
{
    public string Id = "";
    public string DisplayName = "";
    public bool IsVendor;
    public Label3D Marker;
    private Node3D _body;
    private SkeletalRig _rig;       // null for the primitive fallback
    private Node3D _armL, _armR;    // primitive-fallback arms only
    /// <summary>
    /// Set only for non-vendors, in either the primitive or the rigged path. Vendors keep null, so
    /// _Process skips the pulse for them.
    /// </summary>
    private MeshInstance3D _orb;
    /// <summary>
    /// _phase is a fixed per-id offset in radians within [0, Tau). _time accumulates seconds since
    /// the first frame.
    /// </summary>
    private float _phase, _time;

    /// <summary>
    /// Hashes the id with FNV-1a; uint arithmetic wraps on overflow. h % 1000 maps to [0, 0.999],
    /// so v lies in about [-0.11, 0.11]. For example, 750 gives v = 0.25 * 0.22 = 0.055, so red
    /// +0.055, green +0.033 and blue -0.022, each clamped to [0, 1]. Alpha is not carried over from
    /// baseColor.
    /// </summary>
    private static Color TintFor(string id, Color baseColor)
    {
        uint h = 2166136261;
        foreach (char ch in id) h = (h ^ ch) * 16777619;
        float v = ((h % 1000) / 1000f - 0.5f) * 0.22f;
        return new Color(Mathf.Clamp(baseColor.R + v, 0f, 1f),
            Mathf.Clamp(baseColor.G + v * 0.6f, 0f, 1f), Mathf.Clamp(baseColor.B - v * 0.4f, 0f, 1f));
    }

    // look != null → rigged model, otherwise primitive fallback
    public static NpcInstance Create(string id, string displayName, bool isVendor, Color robeColor,
        NpcRigs.Look look = null)
    {
        var npc = new NpcInstance { Id = id, DisplayName = displayName, IsVendor = isVendor };
        var robe = new StandardMaterial3D { AlbedoColor = TintFor(id, robeColor) };
        var skin = new StandardMaterial3D { AlbedoColor = Color.Color8(224, 176, 140) };
        var wood = new StandardMaterial3D { AlbedoColor = isVendor ? Color.Color8(122, 90, 37) : Color.Color8(216, 214, 204) };
        var body = new Node3D { Name = "Body" };
        npc.AddChild(body);
        npc._body = body;
        // If a look is given but NpcRigs.Create returns null, the primitive branch runs, just as
        // with no look.
        var rig = look == null ? null : NpcRigs.Create(look);
        if (rig != null) { body.AddChild(rig.Model); npc._rig = rig.Rig; }
        else
        {
            body.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.22f, BottomRadius = 0.36f, Height = 1.3f },
                Position = new Vector3(0, 0.75f, 0)
            });
            // Index 0 is the torso only because it is the first child added to body in this
            // branch. Inserting a child before it would give the robe to something else.
            var torso = body.GetChild<MeshInstance3D>(0);
            torso.Mesh.SurfaceSetMaterial(0, robe);
            var head = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.19f, Height = 0.38f }, Position = new Vector3(0, 1.52f, 0) };
            head.Mesh.SurfaceSetMaterial(0, skin);
            body.AddChild(head);
            // The arm node is a shoulder pivot with the capsule hung 0.28 below it, so rotating
            // the pivot swings the arm from the top. The side value mirrors the x offset and the
            // 12° outward tilt.
            foreach (float side in new[] { -1f, 1f })
            {
                var hand = new MeshInstance3D { Mesh = new CapsuleMesh { Radius = 0.06f, Height = 0.65f }, Position = new Vector3(0, -0.28f, 0) };
                hand.Mesh.SurfaceSetMaterial(0, robe);
                var arm = new Node3D { Position = new Vector3(side * 0.30f, 1.20f, 0), RotationDegrees = new Vector3(0, 0, side * 12) };
                arm.AddChild(hand);
                body.AddChild(arm);
                if (side < 0) npc._armL = arm; else npc._armR = arm;
            }
            if (isVendor)
            {
                var brim = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.34f, BottomRadius = 0.34f, Height = 0.04f }, Position = new Vector3(0, 1.66f, 0) };
                brim.Mesh.SurfaceSetMaterial(0, wood);
                body.AddChild(brim);
                var top = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.14f, BottomRadius = 0.17f, Height = 0.16f }, Position = new Vector3(0, 1.75f, 0) };
                top.Mesh.SurfaceSetMaterial(0, wood);
                body.AddChild(top);
                var pouch = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.16f, 0.18f, 0.10f) }, Position = new Vector3(0.28f, 0.6f, 0.05f), RotationDegrees = new Vector3(0, 0, -20) };
                pouch.Mesh.SurfaceSetMaterial(0, wood);
                body.AddChild(pouch);
            }
            else
            {
                var hood = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.02f, BottomRadius = 0.24f, Height = 0.4f }, Position = new Vector3(0, 1.68f, 0) };
                hood.Mesh.SurfaceSetMaterial(0, robe);
                body.AddChild(hood);
                var staff = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.03f, BottomRadius = 0.035f, Height = 1.5f }, Position = new Vector3(0.32f, 0.9f, 0.1f) };
                staff.Mesh.SurfaceSetMaterial(0, wood);
                body.AddChild(staff);
                // The 1.4 energy lasts only until the first frame, because _Process overwrites
                // EmissionEnergyMultiplier on this same material.
                var orbMat = new StandardMaterial3D { AlbedoColor = TintFor(id, robeColor), EmissionEnabled = true, Emission = TintFor(id, robeColor), EmissionEnergyMultiplier = 1.4f };
                var orb = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.08f, Height = 0.16f }, Position = new Vector3(0.32f, 1.62f, 0.10f) };
                orb.Mesh.SurfaceSetMaterial(0, orbMat);
                body.AddChild(orb);
                npc._orb = orb;
            }
        }
        // Rigged NPCs (keine Händler): kleine leuchtende Kugel in der Hand.
        if (rig != null && !isVendor)
        {
            // Unshaded, with shadows off for the mesh. As with the primitive orb, _Process
            // replaces the 1.8 energy every frame.
            var staffOrbMat = new StandardMaterial3D
            {
                AlbedoColor = TintFor(id, robeColor), EmissionEnabled = true,
                Emission = TintFor(id, robeColor), EmissionEnergyMultiplier = 1.8f,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            };
            var staffOrb = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.07f, Height = 0.14f }, Position = new Vector3(0.42f, 1.50f, 0.12f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            staffOrb.Mesh.SurfaceSetMaterial(0, staffOrbMat);
            body.AddChild(staffOrb);
            npc._orb = staffOrb;
        }
        var nameTag = new Label3D
        {
            Text = displayName, Position = new Vector3(0, 2.15f, 0), Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = false, FontSize = 28, OutlineSize = 8
        };
        nameTag.VisibilityRangeEnd = 55.0f;        // fern: Namensschild bis ~55 m
        nameTag.VisibilityRangeEndMargin = 8.0f;   // weicher Übergang statt hartem Abschneiden
        npc.AddChild(nameTag);
        // Starts empty until SetMarker fills it. NoDepthTest keeps it visible through geometry,
        // and FixedSize keeps its screen size constant. It has no visibility range, unlike the
        // name tag.
        var marker = new Label3D
        {
            Text = "", Position = new Vector3(0, 2.55f, 0), Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, FixedSize = true, FontSize = 44, Modulate = new Color(1f, 0.85f, 0.15f), OutlineSize = 8
        };
        npc.AddChild(marker);
        npc.Marker = marker;
        // Kollisions-Capsule
        var col = new CollisionShape3D { Shape = new CapsuleShape3D { Radius = 0.4f, Height = 1.8f }, Position = new Vector3(0, 0.85f, 0) };
        // The 1.8-high capsule centred at 0.85 spans roughly y = -0.05 to 1.75.
        npc.AddChild(col);
        // Same hash as TintFor. A remainder of 250 gives a phase of 0.25 * Tau ≈ 1.571 rad.
        uint h2 = 2166136261;
        foreach (char ch in id) h2 = (h2 ^ ch) * 16777619;
        npc._phase = (h2 % 1000) / 1000f * Mathf.Tau;
        return npc;
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        float t = _time + _phase;
        // A rigged model is not moved here; only the fallback figure gets bob, lean, turn and arm
        // sweep.
        if (_rig == null)
        {
            // Primitive-Fallback: animierter Standardmensch
            float bob = Mathf.Sin(t * 1.4f);
            // Bobs ±0.02 units. The body leans ±1.6° on Z and turns ±14° on Y at different
            // frequencies, so the motion does not repeat quickly.
            _body.Position = new Vector3(0, bob * 0.02f, 0);
            var rot = _body.RotationDegrees;
            rot.Z = Mathf.Sin(t * 0.9f) * 1.6f;
            rot.Y = Mathf.Sin(t * 0.33f) * 14f;
            _body.RotationDegrees = rot;
            float sweep = Mathf.Sin(t * 1.1f) * 6f;
            // The whole rotation is rewritten, so the ∓12° Z tilt from Create must be repeated
            // here. The right arm swings opposite to the left at 0.8 of its amplitude.
            if (_armL != null) _armL.RotationDegrees = new Vector3(sweep, 0, -12);
            if (_armR != null) _armR.RotationDegrees = new Vector3(-sweep * 0.8f, 0, 12);
        }
        // The pattern only matches a StandardMaterial3D, which is what Create assigns to both orb
        // variants.
        if (_orb != null && _orb.Mesh.SurfaceGetMaterial(0) is StandardMaterial3D om)
        {
            // Energy ranges from 1.1 to 1.7 and scale from 0.92 to 1.08. Both use t * 2.2, so the
            // glow and the size peak together.
            om.EmissionEnergyMultiplier = 1.1f + 0.6f * (0.5f + 0.5f * Mathf.Sin(t * 2.2f));
            float s = 1.0f + 0.08f * Mathf.Sin(t * 2.2f);
            _orb.Scale = new Vector3(s, s, s);
        }
    }

    public void SetMarker(string symbol)
    {
        // An empty string clears the marker.
        if (Marker != null) Marker.Text = symbol;
    }
}

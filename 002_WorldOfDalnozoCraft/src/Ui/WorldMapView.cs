/*
 * Draws a top-down map: a water background, each island from WorldKernel.Zones as an outlined
 * circle with its name unless Compact, village vendors and quest givers as small dots, and the
 * player as a dot with a heading line once SetPlayer has been called. World X/Z coordinates are
 * divided by WorldKernel.WorldConfig.WorldSize and stretched over the control's rect minus a
 * margin; the kernel is only read.
 */
using Godot;

namespace WorldOfDalnozoCraft.Ui;

/// <summary>
/// Vollbild-Weltkarte: zeichnet alle Inseln nach <see cref="WorldKernel.Zones"/> (vektorisiert, hübsch), Dorfpersonen
/// und den Spieler. Reiner Daten-Lesezugriff am Kernel — keine Game-State-Schreibzugriffe.
/// </summary>
public partial class WorldMapView : Control
{
    [Export] public bool Compact;

    private Vector3 _playerPos;
    private float _playerYaw;
    /// <summary>
    /// Stays false until the first SetPlayer call, and until then the player marker is skipped.
    /// </summary>
    private bool _hasPlayer;

    public void SetPlayer(Vector3 position, float yaw)
    {
        _playerPos = position;
        _playerYaw = yaw;
        _hasPlayer = true;
        // _Draw runs only on request, so each position update queues a redraw.
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 s = Size;
        // Skips drawing until the control has a real size.
        if (s.X < 1f || s.Y < 1f) return;

        // Wasser-Hintergrund und Inseln vektorisiert
        DrawRect(new Rect2(Vector2.Zero, s), WaterColor, true);

        float margin = 22f;
        float span = s.X - margin * 2f;
        // X scales by the width span and Z by the height span, so the map stretches to a
        // non-square rect; e.g. wx at half of WorldSize maps to margin + 0.5 × span.
        Vector2 ToMap(double wx, double wz)
        {
            float nx = (float)(wx / WorldKernel.WorldConfig.WorldSize);
            float nz = (float)(wz / WorldKernel.WorldConfig.WorldSize);
            return new Vector2(margin + nx * span, margin + nz * (s.Y - margin * 2f));
        }
        // Radii use only the width span, so circles stay round even if the Z scale differs on a
        // non-square control.
        float ScaleR(double r) => (float)(r / WorldKernel.WorldConfig.WorldSize * span);

        Font font = ThemeDB.FallbackFont;

        foreach (WorldKernel.Island isl in WorldKernel.Zones.Islands)
        {
            Vector2 c = ToMap(isl.X, isl.Z);
            float r = ScaleR(isl.Radius);
            DrawCircle(c, r, IslandColor);
            DrawArc(c, r, 0, Mathf.Tau, 40, IslandOutline, 2f, true);
            if (!Compact)
                DrawString(font, c + new Vector2(-r * 0.8f, -r - 6f), isl.Name, HorizontalAlignment.Left, -1, 14, Colors.White);
        }

        // Dorfpersonen
        foreach (WorldKernel.Vendor v in WorldKernel.Village.Vendors)
        {
            Vector2 p = ToMap(v.X, v.Z);
            DrawCircle(p, 3.5f, VendorColor);
        }
        foreach (WorldKernel.QuestGiver q in WorldKernel.Village.QuestGivers)
        {
            Vector2 p = ToMap(q.X, q.Z);
            DrawCircle(p, 3f, QuestColor);
            DrawArc(p, 5.5f, 0, Mathf.Tau, 10, QuestColor, 1.2f, true);
        }

        // Spieler + Blickrichtung
        if (_hasPlayer)
        {
            Vector2 p = ToMap(_playerPos.X, _playerPos.Z);
            // Yaw 0 gives (0, −11), a line pointing up the map toward smaller Z; it is drawn
            // before the dot so the dot covers its base.
            Vector2 dir = new Vector2(-Mathf.Sin(_playerYaw), -Mathf.Cos(_playerYaw)) * 11f;
            DrawLine(p, p + dir, PlayerColor, 2.5f);
            DrawCircle(p, 5f, PlayerColor);
        }
    }

    private static readonly Color WaterColor = new(0.14f, 0.24f, 0.32f, 1f);
    private static readonly Color IslandColor = new(0.40f, 0.52f, 0.30f, 0.92f);
    private static readonly Color IslandOutline = new(0.22f, 0.30f, 0.17f, 1f);
    private static readonly Color VendorColor = new(0.85f, 0.72f, 0.20f, 1f);
    private static readonly Color QuestColor = new(0.95f, 0.85f, 0.20f, 1f);
    private static readonly Color PlayerColor = new(0.96f, 0.96f, 0.99f, 1f);
}

namespace WorldOfDalnozoCraft.Net.Protocol;

/// <summary>
/// Server warning before a mob attack; MobId and MobType default to empty, while Elite, Attack
/// and Label are null when the server omits them.
/// </summary>
public sealed class MobTelegraphMessage
{
    public string MobId { get; set; } = "";
    public string MobType { get; set; } = "";
    public string? Elite { get; set; }
    public int DurationMs { get; set; }
    public double Radius { get; set; }
    public string? Attack { get; set; }
    public string? Label { get; set; }
    public bool? Big { get; set; }
}

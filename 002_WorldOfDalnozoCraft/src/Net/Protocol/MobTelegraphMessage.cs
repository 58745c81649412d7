namespace WorldOfDalnozoCraft.Net.Protocol;

/// <summary>
/// Server warning before a mob attack; string members default to empty so a missing field never
/// yields null.
/// </summary>
public sealed class MobTelegraphMessage
{
    /// <summary>
    /// Empty defaults keep string members non-null when the server omits them.
    /// </summary>
    public string MobId { get; set; } = "";
    public string MobType { get; set; } = "";
    public string? Elite { get; set; }
    public int DurationMs { get; set; }
    public double Radius { get; set; }
    public string? Attack { get; set; }
    public string? Label { get; set; }
    public bool? Big { get; set; }
}

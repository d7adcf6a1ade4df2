namespace NortaTia.Core
{
    /// <summary>
    /// One reading for a tile: the key says where it came from ("cpu.temp.0"), the label what it
    /// shows. Value is null for a tile that has no reading.
    /// </summary>
    public sealed record Metric(string Key, string Label, double? Value, string Unit);
}

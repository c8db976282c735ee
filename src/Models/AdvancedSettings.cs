namespace RefDrop.Models;

public sealed record AdvancedSettings
{
    /// <summary>
    /// Loopback port of the browser-extension server; ExtensionServer falls back within its range
    /// when this one is taken.
    /// </summary>
    public int ServerPort { get; init; } = 39573;
}

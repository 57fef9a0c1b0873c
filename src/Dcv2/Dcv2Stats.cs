namespace BriteRio.Dcv2;

/// <summary>
/// DCv2 storage usage breakdown.
/// </summary>
public sealed record Dcv2StorageUsage(
    long UsedKb,
    long FreeKb);

/// <summary>
/// DCv2 device stats response with typed storage columns.
/// </summary>
/// <remarks>
/// Known storage units:
/// <list type="bullet">
/// <item><term>RawAssets</term><description>Internal flash used by dcv2 media store</description></item>
/// <item><term>SdCard</term><description>External SD card storage</description></item>
/// </list>
/// <para>
/// Storage units that could not be resolved are listed in <c>Unresolved</c>.
/// </para>
/// </remarks>
public sealed record Dcv2Stats(
    Dcv2StorageUsage RawAssets,
    Dcv2StorageUsage SdCard,
    IReadOnlyList<string>? Unresolved = null)
{
    /// <summary>
    /// Returns true if the specified storage unit key (e.g., "SdCard", "RawAssets") could not be fully resolved.
    /// </summary>
    public bool IsUnresolved(string key) =>
        Unresolved?.Contains(key) == true;
}

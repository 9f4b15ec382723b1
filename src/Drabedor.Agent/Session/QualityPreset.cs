/*
 * Holds three fixed video quality presets as immutable records and lets callers pick one by its
 * string key.
 */
using System.Linq;

namespace Drabedor.Agent.Session;

/// <summary>
/// Video kalite hazır ayarı. Anahtarı bilinmeyen tercih dengeli ayara düşer.
/// </summary>
internal sealed record QualityPreset(
    string Key, int MaxWidth, int Fps, uint Kbps,
    bool SmoothScaling, uint MaxQuantizer)
{
    /// <summary>
    /// Of the three presets, this one has the lowest bitrate, narrowest width and highest quantizer
    /// cap, in exchange for the highest frame rate.
    /// </summary>
    public static readonly QualityPreset Speed =
        new("speed", MaxWidth: 1600, Fps: 35, Kbps: 3_500, SmoothScaling: true, MaxQuantizer: 42);

    public static readonly QualityPreset Balanced =
        new("balanced", MaxWidth: 1920, Fps: 30, Kbps: 6_500, SmoothScaling: true, MaxQuantizer: 34);

    public static readonly QualityPreset Quality =
        new("quality", MaxWidth: 2560, Fps: 30, Kbps: 10_000, SmoothScaling: true, MaxQuantizer: 26);

    public static readonly QualityPreset[] All = { Speed, Balanced, Quality };

    /// <summary>
    /// Key matching is exact and case-sensitive, so "Speed" or a null key matches nothing.
    /// </summary>
    public static QualityPreset FromKey(string key) =>
        All.FirstOrDefault(p => p.Key == key) ?? Balanced;
}

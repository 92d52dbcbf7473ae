using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoPhonePeer.Services;

/// <summary>
/// The one set of JSON options used for everything that crosses a wire - discovery
/// datagrams and call signals - so the enum converter below lives in exactly one
/// place rather than being remembered per call site.
/// </summary>
public static class WireJson
{
    /// <summary>
    /// Shared by every caller. System.Text.Json locks options after first use, so they must not be
    /// modified after that.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        // Enums travel as names, not numbers, so an enum ordered differently on
        // the other side cannot be silently misread.
        Converters = { new JsonStringEnumConverter() }
    };
}

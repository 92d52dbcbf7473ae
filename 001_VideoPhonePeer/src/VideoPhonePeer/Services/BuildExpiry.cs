using System.Globalization;
using System.Reflection;

namespace VideoPhonePeer.Services;

/// <summary>
/// How long this copy of the program is good for after it was built.
///
/// The build date travels in the build itself (AssemblyMetadata
/// BuildDateUtc) rather than being read from the file's own date.
/// </summary>
public static class BuildExpiry
{
    /// <summary>How long a build holds: thirty days.</summary>
    public static readonly TimeSpan Lasts = TimeSpan.FromDays(30);

    /// <summary>When this build was made, in UTC. <see cref="DateTimeOffset.MinValue"/>
    /// when there is no dated stamp at all.</summary>
    public static DateTimeOffset BuiltUtc { get; } = ReadBuildDate(Assembly.GetExecutingAssembly());

    /// <summary>When this build is no longer current.</summary>
    public static DateTimeOffset ExpiresUtc => BuiltUtc + Lasts;

    /// <summary>True once this build is past <see cref="Lasts"/>.</summary>
    /// <param name="nowUtc">The moment to judge by.</param>
    public static bool IsExpired(DateTimeOffset nowUtc) => nowUtc >= ExpiresUtc;

    /// <summary>Whether this copy of the program is past its date right now.</summary>
    public static bool Expired => IsExpired(DateTimeOffset.UtcNow);

    /// <summary>The local-time date this build expires, the way a person reads it.</summary>
    public static string ExpiresText
        => ExpiresUtc.ToLocalTime().ToString("MMMM d, yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Only the first BuildDateUtc entry counts.
    /// </summary>
    internal static DateTimeOffset ReadBuildDate(Assembly assembly)
    {
        // A build with no dated stamp, or one that cannot be read, is
        // MinValue, which is already expired.
        var stamp = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDateUtc")
            ?.Value;

        // A missing attribute gives a null stamp, which fails here just like an unreadable one.
        // AssumeUniversal reads a stamp with no offset as UTC rather than local time.
        if (!DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var built))
        {
            return DateTimeOffset.MinValue;
        }

        // A stamp with its own offset is shifted to UTC, so 10:00+02:00 becomes 08:00Z. IsExpired
        // turns true at exactly thirty days after that instant.
        return built.ToUniversalTime();
    }
}

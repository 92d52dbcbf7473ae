using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Serialization;

namespace VideoPhonePeer.Services;

/// <summary>
/// Which of a type's public instance properties are persisted. A property is persisted unless it is
/// declared <see cref="JsonIgnoreAttribute"/>. The answer is worked out once per type and cached.
/// </summary>
internal static class PersistedProperties
{
    /// <summary>
    /// Concurrent first lookups may build a type's set twice; both builds are equal.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, HashSet<string>> Cache = new();

    /// <summary>
    /// Null names are never persisted; names match case-sensitively.
    /// </summary>
    public static bool IsPersisted(Type type, string propertyName) =>
        propertyName is not null && Cache.GetOrAdd(type, Build).Contains(propertyName);

    private static HashSet<string> Build(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetCustomAttribute<JsonIgnoreAttribute>() is null)
            .Select(p => p.Name)
            .ToHashSet(StringComparer.Ordinal);
}

/*
 * Shared serializer options that match property names regardless of case and leave null properties
 * out when writing.
 */
namespace S3LocalServer.Storage.Rennono;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Tolerant JSON options.</summary>
internal static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

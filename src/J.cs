/*
 * Provides null-tolerant readers for JsonElement properties. Each returns "", 0, false or default
 * when the element is not an object, the property is missing, or its kind differs, so chained
 * reads on a default element do not throw. Bool is true only for a JSON true literal, and Int
 * narrows Long's result with a cast.
 */
using System.Text.Json;

namespace IxvaLio;

static class J
{
    public static string Str(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    public static long Long(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
    public static int Int(this JsonElement e, string name) => (int)e.Long(name);
    public static bool Bool(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    public static JsonElement Obj(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;
}

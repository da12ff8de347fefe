/*
 * Provides a JavaScriptSerializer backed by System.Text.Json, reading public fields and matching
 * names case-insensitively, with nesting capped at 128 levels.
 */
namespace System.Web.Script.Serialization
{
    public sealed class JavaScriptSerializer
    {
        static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            MaxDepth = 128
        };

        public int MaxJsonLength { get; set; } = 2097152;

        public T Deserialize<T>(string json)
        {
            // The limit counts characters of the string, 2,097,152 by default; longer input throws
            // before parsing.
            if (json.Length > MaxJsonLength) throw new ArgumentException("Catalog too large");
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, Options);
        }
        public string Serialize(object value)
        {
            return System.Text.Json.JsonSerializer.Serialize<object>(value, Options);
        }
    }
}

/*
 * Turns UTF-8 bytes into an object of type T only when they hold exactly one JSON object within a
 * depth limit, with no repeated property names even by case, no unknown members and nothing after
 * the object. TryParseFile adds an existence check and a size cap before the same parse. Every
 * failure returns false with a reason, and exceptions become that reason.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Norrimex.Updater
{
    public static class StrictJson
    {
        /// <summary>
        /// Empty or null input fails at once with "it is empty"; nothing is parsed.
        /// </summary>
        public static bool TryParse<T>(byte[] raw, int maxDepth, out T value, out string reason) where T : class
        {
            value = null;
            reason = null;
            if (raw == null || raw.Length == 0) { reason = "it is empty"; return false; }
            try
            {
                // The decoder throws on invalid UTF-8, and the catch below turns that into the
                // reason.
                using (var stream = new MemoryStream(raw, false))
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false))
                using (var json = new JsonTextReader(reader))
                {
                    // Deeper nesting makes the reader throw, which becomes the reason.
                    json.MaxDepth = maxDepth;
                    // Date-like strings stay strings instead of being turned into dates.
                    json.DateParseHandling = DateParseHandling.None;
                    // The first token must open an object, so a top-level array or scalar is
                    // refused.
                    if (!json.Read() || json.TokenType != JsonToken.StartObject) { reason = "it is not a single object"; return false; }
                    var token = JObject.Load(json, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                        CommentHandling = CommentHandling.Ignore,
                        LineInfoHandling = LineInfoHandling.Ignore
                    });
                    // Any further token, as in "{}{}", means more than one value.
                    if (json.Read()) { reason = "it has content after the end of the object"; return false; }
                    string duplicate;
                    // The load settings catch repeats with identical names. This check also
                    // catches "name" next to "Name", which the serializer could map to the same
                    // member.
                    if (HasCaseInsensitiveDuplicate(token, out duplicate))
                    {
                        reason = "it names '" + duplicate + "' more than once";
                        return false;
                    }
                    // Unknown properties fail through MissingMemberHandling.Error. With
                    // TypeNameHandling off and metadata ignored, names like "$type" are not
                    // treated as type instructions.
                    var serializer = JsonSerializer.Create(new JsonSerializerSettings
                    {
                        MissingMemberHandling = MissingMemberHandling.Error,
                        TypeNameHandling = TypeNameHandling.None,
                        MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                        MaxDepth = maxDepth
                    });
                    value = token.ToObject<T>(serializer);
                    if (value == null) { reason = "it is empty"; return false; }
                    return true;
                }
            }
            catch (Exception ex) { reason = ex.Message; value = null; return false; }
        }

        /// <summary>
        /// Walks objects and arrays at any depth and reports the first repeated name; for
        /// {"a":1,"A":2} it reports "A".
        /// </summary>
        static bool HasCaseInsensitiveDuplicate(JToken token, out string name)
        {
            name = null;
            var value = token as JObject;
            if (value != null)
            {
                var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in value.Properties())
                {
                    if (!seen.Add(property.Name)) { name = property.Name; return true; }
                    if (HasCaseInsensitiveDuplicate(property.Value, out name)) { return true; }
                }
                return false;
            }
            var array = token as JArray;
            if (array != null)
            {
                foreach (var item in array)
                {
                    if (HasCaseInsensitiveDuplicate(item, out name)) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// A missing file returns "it is not there", and a file larger than maxBytes is refused
        /// before it is read.
        /// </summary>
        public static bool TryParseFile<T>(string path, long maxBytes, int maxDepth, out T value, out string reason) where T : class
        {
            value = null;
            reason = null;
            try
            {
                if (!File.Exists(path)) { reason = "it is not there"; return false; }
                if (new FileInfo(path).Length > maxBytes) { reason = "it is implausibly large"; return false; }
                return TryParse(File.ReadAllBytes(path), maxDepth, out value, out reason);
            }
            catch (Exception ex) { reason = ex.Message; return false; }
        }
    }
}

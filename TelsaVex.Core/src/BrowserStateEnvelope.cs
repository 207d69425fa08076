/*
 * JSON shapes for exchanging browser state. The envelope wraps a state snapshot with its revision,
 * update time, author and session cookie names. The save result reports the resulting revision and
 * whether the save was merged, unchanged or skipped.
 */
using System.Text.Json.Serialization;
using EzBrowser.Core;

namespace TelsaVex.Core
{
    public sealed class BrowserStateEnvelope
    {
        [JsonPropertyName("revision")]
        public uint Revision { get; set; }
        [JsonPropertyName("updated_at")]
        public DateTimeOffset? UpdatedAt { get; set; }
        [JsonPropertyName("updated_by")]
        public string UpdatedBy { get; set; } = "";
        [JsonPropertyName("state")]
        public BrowserStateSnapshot? State { get; set; }
        [JsonPropertyName("session_cookie_names")]
        public List<string> SessionCookieNames { get; set; } = [];
    }

    public sealed class BrowserStateSaveResult
    {
        [JsonPropertyName("revision")]
        public uint Revision { get; set; }
        [JsonPropertyName("updated_at")]
        public DateTimeOffset? UpdatedAt { get; set; }
        [JsonPropertyName("merged")]
        public bool Merged { get; set; }
        /// <summary>
        /// Defaults to an empty string when the field is absent from the JSON.
        /// </summary>
        [JsonPropertyName("skipped")]
        public string Skipped { get; set; } = "";
        [JsonPropertyName("unchanged")]
        public bool Unchanged { get; set; }
    }
}

/*
 * Defines the JSON message shapes: one flat request class whose Type string decides which of its
 * other fields matter, and one record per kind of event. Each event record fixes its JSON key
 * names with JsonPropertyName, so System.Text.Json writes camelCase keys such as "shortcutId"
 * whatever naming policy the serializer options set. Every event has a "type" field, which is how
 * a reader can tell the event kinds apart.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObreTec
{
    /// <summary>
    /// Ties one key code to the gesture names watched under an Id; the initializers keep Id and
    /// Gestures non-null when the JSON omits those keys.
    /// </summary>
    public class ShortcutSpec
    {
        public string Id { get; set; } = "";
        public uint KeyCode { get; set; }
        public string[] Gestures { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Fields unrelated to the given Type are left at their defaults (0, false or null) when the
    /// JSON omits them, so a reader cannot tell a missing number from a zero.
    /// </summary>
    public class HelperRequest
    {
        public string Type { get; set; } = "";
        public ShortcutSpec[]? Shortcuts { get; set; }
        public int HoldMs { get; set; }
        public int DoubleTapMs { get; set; }
        public string? Text { get; set; }
        public bool RestoreClipboard { get; set; }
        public int RequestId { get; set; }
        public int MaxChars { get; set; }
        public int TimeoutMs { get; set; }
        public bool Enabled { get; set; }
        public string? DeviceId { get; set; }
    }

    /// <summary>
    /// The property: target puts the attribute on the property generated from each positional
    /// parameter, which is where System.Text.Json reads it.
    /// </summary>
    public record ReadyEvent([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("version")] string Version);
    public record AccessibilityStatusEvent([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("trusted")] bool Trusted);
    public record GestureEvent([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("shortcutId")] string ShortcutId, [property: JsonPropertyName("gesture")] string Gesture, [property: JsonPropertyName("index")] int Index);
    public record KeyCapturedEvent([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("keyCode")] int KeyCode);
    /// <summary>
    /// RequestId here mirrors the field of the same name on HelperRequest.
    /// </summary>
    public record ContextEvent(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("requestId")] int RequestId,
        [property: JsonPropertyName("before")] string? Before,
        [property: JsonPropertyName("after")] string? After,
        [property: JsonPropertyName("app")] string? App,
        [property: JsonPropertyName("reason")] string? Reason);
    public record EditObservationEvent(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("before")] string? Before,
        [property: JsonPropertyName("after")] string? After,
        [property: JsonPropertyName("app")] string? App,
        [property: JsonPropertyName("reason")] string? Reason);
    public record PasteOutcomeEvent([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("requested")] bool Requested, [property: JsonPropertyName("elapsedMs")] int ElapsedMs, [property: JsonPropertyName("reason")] string? Reason);
    public record UserPasteEvent([property: JsonPropertyName("type")] string Type);
    public record ScreenAnchorEvent([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("bottomFree")] bool BottomFree);
    /// <summary>
    /// The audio samples are carried in a JSON string field, not as a numeric array.
    /// </summary>
    public record AudioFrameEvent([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("source")] string Source, [property: JsonPropertyName("pcm")] string Pcm);
    public record LogEvent([property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("level")] string Level, [property: JsonPropertyName("message")] string Message);
}

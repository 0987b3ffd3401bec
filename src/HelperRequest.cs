/*
 * Describes incoming JSON commands. HelperRequest carries the fields used by every command type,
 * chosen by type, and ShortcutSpec describes one shortcut binding.
 */
using System.Text.Json.Serialization;

namespace ObreTec;

// Incoming message shape; defaults apply to fields a command leaves out.
internal sealed class HelperRequest
{
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("shortcuts")] public ShortcutSpec[] Shortcuts { get; set; }
    /// <summary>
    /// Initializers act as defaults because the deserializer overwrites only properties present in
    /// the JSON; a request without holdMs keeps 200.
    /// </summary>
    [JsonPropertyName("holdMs")] public int HoldMs { get; set; } = 200;
    [JsonPropertyName("doubleTapMs")] public int DoubleTapMs { get; set; } = 300;
    [JsonPropertyName("text")] public string Text { get; set; }
    [JsonPropertyName("restoreClipboard")] public bool RestoreClipboard { get; set; } = true;
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("requestId")] public int RequestId { get; set; }
    [JsonPropertyName("maxChars")] public int MaxChars { get; set; } = 120;
    [JsonPropertyName("timeoutMs")] public int TimeoutMs { get; set; } = 15000;
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; }
}

internal sealed class ShortcutSpec
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("keyCode")] public uint KeyCode { get; set; }
    /// <summary>
    /// GestureEngine skips specs with a null id or no gestures and only emits the gesture names
    /// listed here.
    /// </summary>
    [JsonPropertyName("gestures")] public string[] Gestures { get; set; }
}

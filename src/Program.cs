using System.Text.Json.Serialization;

namespace ObreTec;

/// <summary>
/// One shape for every request type; fields a type does not use keep their defaults.
/// </summary>
internal sealed class HelperRequest
{
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("shortcuts")] public ShortcutSpec[] Shortcuts { get; set; }
    /// <summary>
    /// These defaults apply only when the field is absent, and equal GestureEngine's starting
    /// values.
    /// </summary>
    [JsonPropertyName("holdMs")] public int HoldMs { get; set; } = 200;
    [JsonPropertyName("doubleTapMs")] public int DoubleTapMs { get; set; } = 300;
    [JsonPropertyName("text")] public string Text { get; set; }
    [JsonPropertyName("restoreClipboard")] public bool RestoreClipboard { get; set; } = true;
    [JsonPropertyName("requestId")] public int RequestId { get; set; }
    [JsonPropertyName("maxChars")] public int MaxChars { get; set; } = 120;
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("timeoutMs")] public int TimeoutMs { get; set; } = 15_000;
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; }
}

internal sealed class ShortcutSpec
{
    [JsonPropertyName("id")] public string Id { get; set; }
    /// <summary>
    /// Either a plain key code or a chord code; GestureEngine matches it as is.
    /// </summary>
    [JsonPropertyName("keyCode")] public uint KeyCode { get; set; }
    [JsonPropertyName("gestures")] public string[] Gestures { get; set; }
}

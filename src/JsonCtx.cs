using System.Text.Json.Serialization;

namespace ObreTec;

internal sealed record ReadyEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("version")] string Version);

internal sealed record AccessibilityStatusEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("trusted")] bool Trusted);

internal sealed record GestureEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("shortcutId")] string ShortcutId,
    [property: JsonPropertyName("gesture")] string Gesture,
    [property: JsonPropertyName("index")] int Index
);

internal sealed record KeyCapturedEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("keyCode")] int KeyCode);

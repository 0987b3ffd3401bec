/*
 * Defines the event records written to the client and a serializer context whose metadata is
 * generated at compile time. Each record's first parameter, Type, is the message discriminator,
 * for example "keyCaptured" or "gesture". Senders pass the matching JsonCtx.Default property to
 * IPC.Send, so any new event type must be listed here as JsonSerializable.
 */
using System.Text.Json.Serialization;

namespace ObreTec;

internal sealed record ReadyEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("version")] string Version);

internal sealed record AccessibilityStatusEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("trusted")] bool Trusted);

/// <summary>
/// For holdStart, Index is the number assigned at key press; for other gestures it is newly
/// assigned when the event is sent.
/// </summary>
internal sealed record GestureEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("shortcutId")] string ShortcutId,
    [property: JsonPropertyName("gesture")] string Gesture,
    [property: JsonPropertyName("index")] int Index
);

internal sealed record ChordKeysEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("shortcutId")] string ShortcutId,
    [property: JsonPropertyName("keys")] int[] Keys);

/// <summary>
/// KeyCode is the virtual-key value cast from uint.
/// </summary>
internal sealed record KeyCapturedEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("keyCode")] int KeyCode);

[JsonSerializable(typeof(HelperRequest))]
[JsonSerializable(typeof(ReadyEvent))]
[JsonSerializable(typeof(AccessibilityStatusEvent))]
[JsonSerializable(typeof(GestureEvent))]
[JsonSerializable(typeof(KeyCapturedEvent))]
[JsonSerializable(typeof(ChordKeysEvent))]
[JsonSerializable(typeof(ContextEvent))]
[JsonSerializable(typeof(EditObservationEvent))]
[JsonSerializable(typeof(PasteOutcomeEvent))]
[JsonSerializable(typeof(UserPasteEvent))]
[JsonSerializable(typeof(ScreenAnchorEvent))]
[JsonSerializable(typeof(AudioFrameEvent))]
[JsonSerializable(typeof(LogEvent))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal partial class JsonCtx : JsonSerializerContext { }

/*
 * Declares immutable records that map one-to-one onto JSON objects through System.Text.Json, with
 * each property pinned to a fixed camelCase key by JsonPropertyName. Every record carries a type
 * string next to its payload, so these key names form the wire format and renaming one changes
 * what is read or written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObreTec;

/// <summary>
/// Differs from EditObservationEvent only by the requestId key, which ties this text snapshot to a
/// numbered request.
/// </summary>
internal sealed record ContextEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("requestId")] int RequestId,
    [property: JsonPropertyName("before")] string Before,
    [property: JsonPropertyName("after")] string After,
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("reason")] string Reason);

internal sealed record EditObservationEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("before")] string Before,
    [property: JsonPropertyName("after")] string After,
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// elapsedMs is an int, so the JSON value must be a whole number within Int32 range.
/// </summary>
internal sealed record PasteOutcomeEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("requested")] bool Requested,
    [property: JsonPropertyName("elapsedMs")] int ElapsedMs,
    [property: JsonPropertyName("reason")] string Reason);

internal sealed record UserPasteEvent(
    [property: JsonPropertyName("type")] string Type);

internal sealed record ScreenAnchorEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("bottomFree")] bool BottomFree);

internal sealed record AudioFrameEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("pcm")] string Pcm);

internal sealed record LogEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("message")] string Message);

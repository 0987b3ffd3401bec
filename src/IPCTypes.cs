/*
 * Records serialized as JSON events for the frontend; each property's JSON name is fixed by its
 * attribute.
 */
using System.Text.Json.Serialization;

namespace ObreTec;

internal sealed record ReadyEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("version")] string Version);

internal sealed record AccessibilityStatusEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("trusted")] bool Trusted);

/*
 * Holds one connector event and its JSON payload as a positional record.
 */
using System;
using System.Text.Json;

namespace LanroTec.Connector;

public sealed record ConnectorEvent(
    string Type,
    string EventName,
    DateTimeOffset At,
    JsonElement Payload)
{
    /// <summary>
    /// Falls back to Type when EventName is null, empty or whitespace.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(EventName) ? Type : EventName;
}

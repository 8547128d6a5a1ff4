/*
 * Appends each connector event as one JSON line to the event log after redacting its payload; a
 * semaphore serializes appends made through this instance.
 */
using System.Text.Json;

namespace LanroTec.Connector;

public sealed class ConnectorEventStore
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public async Task AppendAsync(ConnectorEvent connectorEvent, CancellationToken cancellationToken = default)
    {
        var redactedPayload = JsonRedactor.Redact(connectorEvent.Payload);
        // If material is still found after redaction, the method throws and nothing is written.
        if (JsonRedactor.ContainsForbiddenMaterial(redactedPayload))
            throw new InvalidDataException("The connector blocked an event containing forbidden credential material.");

        var line = JsonSerializer.Serialize(new
        {
            type = connectorEvent.Type,
            eventName = connectorEvent.EventName,
            at = connectorEvent.At,
            payload = redactedPayload
        }) + Environment.NewLine;

        AppPaths.EnsureUnderRoot(AppPaths.AppRoot, AppPaths.EventLog);
        // The lock covers only the append; cancellation while waiting throws before any write.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await File.AppendAllTextAsync(AppPaths.EventLog, line, cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}

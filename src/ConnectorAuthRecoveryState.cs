using System.Text.Json;

namespace LanroTec.Connector;

/// <summary>
/// One page reload is the only automatic session-refresh step. If the request
/// is still unauthenticated after that reload (or the reload itself fails), the
/// embedded application must enter its normal login route; no credentials are
/// inspected or replayed by this state machine.</summary>
public sealed class ConnectorAuthRecoveryState
{
    // Only this endpoint is an authentic round-status poll. Keeping recovery
    // tied to it prevents unauthenticated static/navigation responses from
    // consuming the single controlled reload.
    public const string RoundStatePath = "/api/nft-game/round/get-state";
    /// <summary>
    /// Ready goes to Reloading on the first 401 or 403. After a successful reload it goes to
    /// AwaitingPostReloadResult, and from there to LoginRequired on another 401 or 403. Any 2xx or
    /// 3xx returns to Ready.
    /// </summary>
    private RecoveryPhase _phase = RecoveryPhase.Ready;

    public bool LoginRequired => _phase == RecoveryPhase.LoginRequired;
    public bool AutomaticReloadInProgress => _phase == RecoveryPhase.Reloading;

    public ConnectorAuthRecoveryAction ObserveApiResponse(string eventName, JsonElement payload)
    {
        // Other events, non-object payloads and a missing or unparseable status never change the
        // phase.
        if (!string.Equals(eventName, RoundStatePath, StringComparison.Ordinal) ||
            payload.ValueKind != JsonValueKind.Object ||
            !TryReadStatus(payload, out var status))
            return ConnectorAuthRecoveryAction.None;

        // Success from any phase other than Ready, including LoginRequired, reports Recovered
        // once.
        if (status is >= 200 and < 400)
        {
            if (_phase == RecoveryPhase.Ready) return ConnectorAuthRecoveryAction.None;
            _phase = RecoveryPhase.Ready;
            return ConnectorAuthRecoveryAction.Recovered;
        }

        // Other failures, such as 500, neither start a reload nor escalate to login.
        var needsAuthentication = status is 401 or 403;
        if (!needsAuthentication)
            return ConnectorAuthRecoveryAction.None;

        if (_phase == RecoveryPhase.Ready)
        {
            _phase = RecoveryPhase.Reloading;
            return ConnectorAuthRecoveryAction.Reload;
        }
        if (_phase == RecoveryPhase.AwaitingPostReloadResult)
        {
            _phase = RecoveryPhase.LoginRequired;
            return ConnectorAuthRecoveryAction.LoginRequired;
        }
        // Further 401 or 403 responses while reloading or already awaiting login emit nothing.
        // This limits each cycle to one reload and one login prompt.
        return ConnectorAuthRecoveryAction.None;
    }

    public ConnectorAuthRecoveryAction CompleteAutomaticReload(bool navigationSucceeded)
    {
        // A completion arriving when no reload is pending is ignored.
        if (_phase != RecoveryPhase.Reloading) return ConnectorAuthRecoveryAction.None;
        if (navigationSucceeded)
        {
            _phase = RecoveryPhase.AwaitingPostReloadResult;
            return ConnectorAuthRecoveryAction.None;
        }

        _phase = RecoveryPhase.LoginRequired;
        return ConnectorAuthRecoveryAction.LoginRequired;
    }

    private static bool TryReadStatus(JsonElement payload, out int status)
    {
        status = default;
        if (!payload.TryGetProperty("status", out var statusElement)) return false;
        // Accepts a number or a numeric string, so both 401 and "401" count.
        if (statusElement.ValueKind == JsonValueKind.Number && statusElement.TryGetInt32(out status)) return true;
        return statusElement.ValueKind == JsonValueKind.String &&
               int.TryParse(statusElement.GetString(), out status);
    }

    private enum RecoveryPhase
    {
        Ready,
        Reloading,
        AwaitingPostReloadResult,
        LoginRequired
    }
}

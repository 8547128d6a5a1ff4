/*
 * Carries one gate outcome: whether it allows, plus a heading and explanation.
 */
namespace LanroTec.Connector;

public sealed record AuditGateResult(bool Allowed, string Title, string Detail);

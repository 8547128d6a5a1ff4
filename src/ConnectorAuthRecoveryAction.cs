/*
 * Declares four named outcomes, None through Recovered, as one enum type.
 */
namespace LanroTec.Connector;

public enum ConnectorAuthRecoveryAction { None, Reload, LoginRequired, Recovered }

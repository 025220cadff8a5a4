/*
 * Lists the kinds of failure an adapter reports in an AdapterError instead of throwing.
 * ApplicationState uses Unknown for an exception it catches during a readout.
 */
namespace TRuDI.HanAdapter.Interface
{
    public enum ErrorType
    {
        Unknown,
        Other,
        OtherConnectError,
        AuthenticationFailed,
        ConnectionProblemWithUsernamePassword,
        InvalidCredentials,
        UserLoginFailed,
        EndpointNotAvailable,
        NotReachable,
        ServiceUnavailable,
        TcpConnectFailed,
        TlsAlert,
        TlsConnectFailed,
        TlsConnectionError,
        GatewayCommunicationModuleCommunicationError,
        InternalAdapterError,
        NoContractFound,
        NoData,
        NoLoggingEntriesFoundInPeriodOfTime,
    }
}

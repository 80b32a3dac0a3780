/*
 * Declares the enumerations shared across the protocol: the kind of each message exchanged over
 * the channel, and the choices for routes, transports and node-control actions.
 */
namespace AldaRio.Shared
{
    /// <summary>
    /// ReceiveAsync parses a JSON envelope's kind from its text by member name, ignoring case, so
    /// renaming a member changes what a peer must send.
    /// </summary>
    public enum ProxyMessageKind
    {
        ClientHello,
        ServerHello,
        AgreementStatus,
        AgreementDecision,
        AgreementDecisionAck,
        RegisterNode,
        RegisterRoutes,
        OpenTunnelRequest,
        OpenTunnelCommand,
        TunnelOpened,
        /// <summary>
        /// Binary tunnel frames are always reported with this kind and carry no JSON payload.
        /// </summary>
        TunnelData,
        HalfCloseTunnel,
        CloseTunnel,
        DeleteRoute,
        SnapshotRequest,
        SnapshotResponse,
        NodeControlCommand,
        NodeControlAck,
        RelayDataPlaneOffer,
        RelayDataPlaneStatus,
        SwitchTunnelDataPlane,
        RelayDataPlaneHello,
        RelayDataPlaneHelloAck,
        TunnelDiagnostic,
        SaveRoute,
        PublicHttpRequestStart,
        PublicHttpRequestBody,
        PublicHttpResponseStart,
        PublicHttpResponseBody,
        PublicHttpAbort,
        PublicTcpOpen,
        PublicTcpOpened,
        PublicTcpData,
        PublicTcpClose,
        SavePublicEndpoint,
        DeletePublicEndpoint,
        PublicEndpointAck,
        Error
    }

    public enum RouteKind
    {
        Publish,
        Listen
    }

    public enum TransportKind
    {
        Tcp,
        Udp
    }

    public enum NodeControlAction
    {
        Disconnect,
        Restart,
        Update
    }
}

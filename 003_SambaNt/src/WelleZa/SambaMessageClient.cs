using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using SMBLibrary;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Client;
using SMBLibrary.Server;

namespace WelleZa
{
    /// <summary>
    /// Standard JSON-RPC codes are -32700 and -32600 to -32603. The StreamJsonRpc codes fall in the
    /// implementation-defined -32000 to -32099 range. RequestCanceled lies outside both ranges.
    /// </summary>
    public enum JsonRpcErrorCode : int
    {
        // --- StreamJsonRpc defined ---
        InvocationError = -32000,                       // An invocation error.
        NoMarshaledObjectFound = -32001,                // The method was found and attempted to execute, but no object marshaled with the specified identifier could be obtained. This is commonly a cue that the client should retry its original request after re-establishing its connection.
        ResponseSerializationFailure = -32003,          // Response serialization failed.
        InvocationErrorWithException = -32004,

        // --- JSON-RPC standard ---
        ParseError = -32700,                            // Invalid JSON was received by the server. An error occurred while parsing the JSON text.
        InvalidRequest = -32600,                        // The JSON sent is not a valid Request object.
        MethodNotFound = -32601,                        // The method does not exist / is not available.
        InvalidParams = -32602,                         // Invalid method parameter(s).
        InternalError = -32603,                         // Internal JSON-RPC error.
        RequestCanceled = -32800,
    }

    public class SMB2Client : SMBLibrary.Client.SMB2Client
    {

        public SMB2Client() : base()
        {
        }

        /// <summary>
        /// new hides the base Connect, so a call made through a base-typed reference skips this
        /// method.
        /// </summary>
        public new bool Connect(System.Net.IPAddress serverAddress, SMBTransportType transport, int port)
        {
            return base.Connect(serverAddress, transport, port);
        }
    }


}

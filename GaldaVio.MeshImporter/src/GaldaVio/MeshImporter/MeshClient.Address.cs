using System.Net;
using System.Net.Sockets;

namespace GaldaVio.MeshImporter;

internal sealed partial class MeshClient
{
    /// <summary>
    /// Names the environment variable that sends every connection to one address, such as
    /// "127.0.0.1:8443", in place of the service's hosts. URLs, host names, TLS and its
    /// certificate checks stay as they are; only where the socket connects changes.
    /// </summary>
    internal const string AddressVariable = "GALDAVIO_MESH_ADDRESS";

    /// <summary>Null, so connections go to the real hosts, unless the variable is set.</summary>
    private static Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? AddressOverride()
    {
        if (Environment.GetEnvironmentVariable(AddressVariable) is not { Length: > 0 } text) return null;
        var endpoint = IPEndPoint.Parse(text);
        return async (_, token) =>
        {
            var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(endpoint, token);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        };
    }
}

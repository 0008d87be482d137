// Stand-in for the System.Net.WebSockets.Client.Managed package (not served): hands every call on
// to the framework's own System.Net.WebSockets.ClientWebSocket.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.WebSockets.Managed
{
    /// <summary>
    /// Each method forwards to one framework socket created with this instance and disposed with
    /// it.
    /// </summary>
    public class ClientWebSocket : IDisposable
    {
        readonly System.Net.WebSockets.ClientWebSocket _socket = new System.Net.WebSockets.ClientWebSocket();

        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) =>
            _socket.ConnectAsync(uri, cancellationToken);

        public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken) =>
            _socket.ReceiveAsync(buffer, cancellationToken);

        public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) =>
            _socket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);

        public void Dispose() => _socket.Dispose();
    }
}

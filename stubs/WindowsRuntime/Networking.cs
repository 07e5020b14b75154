// Stands in for the Windows Runtime off Windows: TCP stream sockets and a listener, on .NET's sockets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            // Only a literal IP address is accepted: a host name makes IPAddress.Parse throw
            // FormatException, whereas Windows resolves names.
            Address = IPAddress.Parse(hostName);
        }

        internal IPAddress Address { get; }

        internal IPEndPoint EndPoint(string serviceName)
        {
            // The service name must be a decimal port, and int.Parse rejects anything else with
            // FormatException, whereas Windows also accepts named services.
            return new IPEndPoint(Address, int.Parse(serviceName));
        }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private Socket _socket;

        public StreamSocket()
        {
        }

        internal StreamSocket(Socket socket)
        {
            Attach(socket);
        }

        public IInputStream InputStream { get; private set; }

        public IOutputStream OutputStream { get; private set; }

        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return new AsyncAction(ConnectInternalAsync(remoteHostName.EndPoint(remoteServiceName)), Dispose);
        }

        private async Task ConnectInternalAsync(IPEndPoint endPoint)
        {
            Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _socket = socket;
            await socket.ConnectAsync(endPoint).ConfigureAwait(false);
            Attach(socket);
        }

        private void Attach(Socket socket)
        {
            _socket = socket;
            SocketStream stream = new SocketStream(new NetworkStream(socket, false));
            InputStream = stream;
            OutputStream = stream;
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                _socket.Dispose();
                _socket = null;
            }
        }
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs
    {
        internal StreamSocketListenerConnectionReceivedEventArgs(StreamSocket socket)
        {
            Socket = socket;
        }

        public StreamSocket Socket { get; }
    }

    public sealed class StreamSocketListener : IDisposable
    {
        private Socket _socket;

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        public IAsyncAction BindEndpointAsync(HostName localHostName, string localServiceName)
        {
            return new AsyncAction(Bind(localHostName.EndPoint(localServiceName)), Dispose);
        }

        private Task Bind(IPEndPoint endPoint)
        {
            Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(endPoint);
                socket.Listen((int)SocketOptionName.MaxConnections);
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                // As on Windows: the socket error as an HRESULT of the Win32 facility.
                return Task.FromException(new COMException(ex.Message, unchecked((int)0x80070000) | ((int)ex.SocketErrorCode & 0xFFFF)));
            }

            _socket = socket;
            _ = AcceptAsync(socket);
            return Task.CompletedTask;
        }

        private async Task AcceptAsync(Socket socket)
        {
            try
            {
                while (true)
                {
                    Socket client = await socket.AcceptAsync().ConfigureAwait(false);
                    StreamSocketListenerConnectionReceivedEventArgs args = new StreamSocketListenerConnectionReceivedEventArgs(new StreamSocket(client));
                    _ = Task.Run(() => ConnectionReceived?.Invoke(this, args));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                _socket.Dispose();
                _socket = null;
            }
        }
    }
}

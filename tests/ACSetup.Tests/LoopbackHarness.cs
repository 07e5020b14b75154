using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ACSetup;
using Loopback;
using Windows.Networking;
using Windows.Networking.Sockets;
using Xunit;

namespace ACSetup.Tests
{
    /// <summary>
    ///   A listener on 127.0.0.1 whose ConnectionReceived does what MainWindow.listener_ConnectionReceived does
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly StreamSocketListener _listener = new StreamSocketListener();
        /// <summary>
        /// Only the first connection's outcome is kept, because TrySetResult ignores any later one.
        /// </summary>
        private readonly TaskCompletionSource<Accepted> _accepted = new TaskCompletionSource<Accepted>();

        public int Port { get; private set; }

        public Task<Accepted> Accepted
        {
            get { return Within(_accepted.Task); }
        }

        public static async Task<LoopbackServer> StartAsync()
        {
            LoopbackServer server = new LoopbackServer();
            server._listener.ConnectionReceived += server.listener_ConnectionReceived;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            server.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The probe is stopped before the bind so that the listener can take the same port
            // number.
            probe.Stop();
            await server._listener.BindEndpointAsync(new HostName("127.0.0.1"), server.Port.ToString());
            return server;
        }

        private async void listener_ConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            FramingServerSocket socket = new FramingServerSocket();
            socket.SetServerSocket(args.Socket);
            bool verified = await socket.ServerCHAPVerify();
            // ServerCheckOptions runs only after a successful verification; otherwise Options
            // stays false.
            bool options = verified && await socket.ServerCheckOptions();
            _accepted.TrySetResult(new Accepted(socket, verified, options));
        }

        /// <summary>
        ///   the client as MainWindow.Connect2RLS makes it
        /// </summary>
        public FramingClientSocket Client(bool enableSecurity)
        {
            return new FramingClientSocket(Port) { EnableSecurity = enableSecurity };
        }

        public static async Task<T> Within<T>(Task<T> task)
        {
            // Assert.Same fails the test when the delay finishes first, that is, when the task has
            // not completed within 20 seconds; otherwise the task's own result or exception comes
            // through.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(20))));
            return await task;
        }

        public void Dispose()
        {
            _listener.Dispose();
        }
    }

    internal sealed class Accepted
    {
        public Accepted(FramingServerSocket socket, bool verified, bool options)
        {
            Socket = socket;
            Verified = verified;
            Options = options;
        }

        public FramingServerSocket Socket { get; }

        public bool Verified { get; }

        public bool Options { get; }
    }

    /// <summary>
    ///   LoopbackServerSocket, able to write a raw frame as well
    /// </summary>
    internal sealed class FramingServerSocket : LoopbackServerSocket
    {
        public Task WriteFrameAsync(byte[] frame)
        {
            // The bytes go to WriteAsync as given, letting tests put hand-built frames on the
            // wire.
            return WriteAsync(frame);
        }
    }

    /// <summary>
    ///   LoopbackClientSocket, able to write a raw frame as well
    /// </summary>
    internal sealed class FramingClientSocket : LoopbackClientSocket
    {
        public FramingClientSocket(int port)
            : base("127.0.0.1", port)
        {
        }

        public Task WriteFrameAsync(byte[] frame)
        {
            return WriteAsync(frame);
        }
    }
}

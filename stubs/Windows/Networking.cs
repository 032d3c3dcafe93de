// Stand-in for the Windows Runtime (Windows.Networking, its Connectivity and Sockets), which this
// machine lacks: only the members that the project calls, over .NET sockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking.Connectivity;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            CanonicalName = hostName;
        }

        internal HostName(string hostName, IPInformation ipInformation) : this(hostName)
        {
            IPInformation = ipInformation;
        }

        public string CanonicalName { get; }

        public IPInformation IPInformation { get; }

        public override string ToString()
        {
            return CanonicalName;
        }
    }
}

namespace Windows.Networking.Connectivity
{
    public sealed class NetworkAdapter
    {
        /// <summary>
        /// The adapter's IANA interface type: 71 for Wi-Fi, as .NET's NetworkInterfaceType values are.
        /// </summary>
        public uint IanaInterfaceType { get; internal set; }
    }

    public sealed class IPInformation
    {
        public NetworkAdapter NetworkAdapter { get; internal set; }
    }

    public static class NetworkInformation
    {
        /// <summary>
        /// This machine's unicast addresses.
        /// </summary>
        public static IReadOnlyList<HostName> GetHostNames()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses.Select(unicast => new HostName(unicast.Address.ToString(),
                    new IPInformation { NetworkAdapter = new NetworkAdapter { IanaInterfaceType = (uint)adapter.NetworkInterfaceType } })))
                .ToList();
        }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocketListenerConnectionReceivedEventArgs
    {
        public StreamSocket Socket { get; internal set; }
    }

    public sealed class StreamSocketListener : IDisposable
    {
        private TcpListener mListener;

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        /// <summary>
        /// Listens on all interfaces and raises ConnectionReceived for each accepted connection.
        /// </summary>
        public Task BindServiceNameAsync(string localServiceName)
        {
            // Only a numeric port parses here: a service name such as "http" throws
            // FormatException, where the Windows Runtime listener also takes a named service.
            // TcpListener.Create binds a dual-mode socket on every interface, so IPv4 and IPv6
            // clients both connect.
            mListener = TcpListener.Create(int.Parse(localServiceName));
            mListener.Start();
            _ = AcceptAsync(mListener);
            return Task.CompletedTask;
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = await listener.AcceptSocketAsync();
                }
                catch (Exception) // stopped by Dispose
                {
                    return;
                }
                ConnectionReceived?.Invoke(this, new StreamSocketListenerConnectionReceivedEventArgs { Socket = new StreamSocket(socket) });
            }
        }

        public void Dispose()
        {
            mListener?.Stop();
        }
    }

    public sealed class StreamSocketInformation
    {
        public HostName RemoteAddress { get; internal set; }
    }

    public sealed class StreamSocket : IDisposable
    {
        private readonly Socket mSocket;

        internal StreamSocket(Socket socket)
        {
            mSocket = socket;
            IPAddress remote = ((IPEndPoint)socket.RemoteEndPoint).Address;
            Information = new StreamSocketInformation { RemoteAddress = new HostName((remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString()) };
            InputStream = new SocketInputStream(socket);
            OutputStream = new SocketOutputStream(new NetworkStream(socket, true));
        }

        public IInputStream InputStream { get; }

        public IOutputStream OutputStream { get; }

        public StreamSocketInformation Information { get; }

        public void Dispose()
        {
            mSocket.Dispose();
        }
    }

    /// <summary>
    /// Disposing it leaves the connection open: the output stream or the socket closes it.
    /// </summary>
    internal sealed class SocketInputStream : IInputStream
    {
        private readonly Socket mSocket;

        internal SocketInputStream(Socket socket)
        {
            mSocket = socket;
        }

        public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var target = (WindowsRuntimeBuffer)buffer;
            // The buffer must have come from AsBuffer, or the cast throws, and the options are
            // ignored. The Windows Runtime stream takes any IBuffer and may hand back a different
            // buffer from the one passed in.
            target.Length = (uint)await mSocket.ReceiveAsync(new ArraySegment<byte>(target.Bytes, 0, (int)count), SocketFlags.None);
            return buffer;
        }

        public void Dispose()
        {
        }
    }

    internal sealed class SocketOutputStream : IOutputStream
    {
        internal readonly Stream Stream;

        internal SocketOutputStream(Stream stream)
        {
            Stream = stream;
        }

        public async Task<uint> WriteAsync(IBuffer buffer)
        {
            await Stream.WriteAsync(buffer.ToArray());
            return buffer.Length;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    public sealed class DatagramSocket : IDisposable
    {
        /// <summary>
        /// Each write on the stream sends one datagram to that host and port; broadcast is allowed.
        /// </summary>
        public Task<IOutputStream> GetOutputStreamAsync(HostName remoteHostName, string remoteServiceName)
        {
            var client = new UdpClient { EnableBroadcast = true };
            // As with the listener, the port must be numeric: a service name throws
            // FormatException here, where the Windows Runtime resolves it.
            client.Connect(remoteHostName.CanonicalName, int.Parse(remoteServiceName));
            return Task.FromResult<IOutputStream>(new DatagramOutputStream(client));
        }

        /// <summary>
        /// Holds nothing itself: each output stream closes its own UDP client.
        /// </summary>
        public void Dispose()
        {
        }
    }

    internal sealed class DatagramOutputStream : IOutputStream
    {
        private readonly UdpClient mClient;

        internal DatagramOutputStream(UdpClient client)
        {
            mClient = client;
        }

        public async Task<uint> WriteAsync(IBuffer buffer)
        {
            return (uint)await mClient.SendAsync(buffer.ToArray());
        }

        public void Dispose()
        {
            mClient.Dispose();
        }
    }
}

// Stands in for the Windows Net.Tcp Port Sharing service: one listener on the shared port hands each net.tcp connection to the host whose path its preamble's Via names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NetTcpPortSharing
{
    /// <summary>
    /// Hosts register their public address and get a private loopback listen address; a connection to
    /// the shared port is routed by the Via record of the .NET message framing preamble (version 0x00,
    /// mode 0x01, via 0x02 + length + UTF-8 URI), which is rewritten to the host's listen address.
    /// </summary>
    public sealed class PortSharingListener : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Dictionary<string, Uri> routes = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
        private volatile bool stopped;

        public PortSharingListener(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "net.tcp port sharing " + port }.Start();
        }

        /// <summary>Returns the loopback address the host for this public address must listen on.</summary>
        public Uri Register(string address)
        {
            var publicUri = new Uri(address);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listenUri = new Uri("net.tcp://localhost:" + port + publicUri.AbsolutePath);
            lock (routes)
                routes[publicUri.AbsolutePath.TrimEnd('/')] = listenUri;
            return listenUri;
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Task.Run(() => Route(client));
            }
        }

        private void Route(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var input = client.GetStream();
                    var head = ReadExactly(input, 6);
                    if (head[0] != 0x00 || head[3] != 0x01 || head[5] != 0x02)
                        return;
                    var via = Encoding.UTF8.GetString(ReadExactly(input, ReadLength(input)));
                    Uri target;
                    lock (routes)
                    {
                        if (!routes.TryGetValue(new Uri(via).AbsolutePath.TrimEnd('/'), out target))
                            return;
                    }
                    // Unlike the Windows service, which hands the accepted socket itself over to
                    // the registered process, this keeps the connection, opens a second one to the
                    // host's loopback port and copies bytes both ways. The host therefore sees a
                    // loopback peer and the rewritten Via.
                    using (var backend = new TcpClient())
                    {
                        backend.Connect(IPAddress.Loopback, target.Port);
                        var output = backend.GetStream();
                        var newVia = Encoding.UTF8.GetBytes(target.AbsoluteUri);
                        output.Write(head, 0, head.Length);
                        WriteLength(output, newVia.Length);
                        output.Write(newVia, 0, newVia.Length);
                        var up = input.CopyToAsync(output).ContinueWith(_ => backend.Client.Shutdown(SocketShutdown.Send));
                        var down = output.CopyToAsync(input).ContinueWith(_ => client.Client.Shutdown(SocketShutdown.Send));
                        Task.WaitAll(up, down);
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (AggregateException) { }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("Connection closed in the preamble.");
                read += n;
            }
            return buffer;
        }

        private static int ReadLength(Stream stream)
        {
            int value = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                int b = ReadExactly(stream, 1)[0];
                value |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return value;
            }
            throw new IOException("Bad length in the preamble.");
        }

        private static void WriteLength(Stream stream, int value)
        {
            do
            {
                int b = value & 0x7F;
                value >>= 7;
                stream.WriteByte((byte)(value > 0 ? b | 0x80 : b));
            } while (value > 0);
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
        }
    }
}

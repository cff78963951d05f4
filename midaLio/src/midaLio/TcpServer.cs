using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Zenvatix.Matter.Shared;

namespace midaLio
{
    /// <summary>
    /// A small HTTP/1.1 server for the phone's set-up page. It listens on every IPv4 address at a port
    /// the OS picks, reads each request into a <see cref="ClientState"/> (method as user name, path as
    /// password, headers, body as salt; the query's values join the headers, where
    /// <see cref="ClientState.GetIntOrDefault"/> reads them), hands it to the handler and writes the
    /// <see cref="ApiResponse"/> back, one request a connection.
    /// </summary>
    public sealed class TcpServer : IDisposable
    {
        private static readonly byte[] HeadEnd = { 13, 10, 13, 10 };
        private readonly Func<ClientState, Task<ApiResponse>> handler;
        private readonly TcpListener listener = new TcpListener(IPAddress.Any, 0);
        private bool started;
        private bool disposed;

        public TcpServer(Func<ClientState, Task<ApiResponse>> handler)
        {
            this.handler = handler;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public bool Start()
        {
            if (started)
            {
                return true;
            }
            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                Logger.Warning(nameof(TcpServer), nameof(Start), ex.Message);
                return false;
            }
            started = true;
            _ = AcceptAsync();
            return true;
        }

        private async Task AcceptAsync()
        {
            while (!disposed)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception) when (disposed)
                {
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    ClientState request = await ReadRequestAsync(stream);
                    if (request != null)
                    {
                        ApiResponse response = await handler(request);
                        await stream.WriteAsync(response.ToBytes());
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning(nameof(TcpServer), nameof(ServeAsync), ex.Message);
                }
            }
        }

        private static async Task<ClientState> ReadRequestAsync(NetworkStream stream)
        {
            var received = new MemoryStream();
            var buffer = new byte[8192];
            int headLength;
            while ((headLength = received.GetBuffer().AsSpan(0, (int)received.Length).IndexOf(HeadEnd)) < 0)
            {
                int read = await stream.ReadAsync(buffer);
                if (read == 0)
                {
                    return null;
                }
                received.Write(buffer, 0, read);
            }

            string[] lines = Encoding.ASCII.GetString(received.GetBuffer(), 0, headLength).Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2)
            {
                return null;
            }
            var request = new ClientState();
            request.SetUserName(requestLine[0]);
            string[] target = requestLine[1].Split('?', 2);
            request.SetPassword(target[0]);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    request.GetHeaders()[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            if (target.Length > 1)
            {
                foreach (string pair in target[1].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = pair.Split('=', 2);
                    request.GetHeaders()[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
                }
            }

            int length = request.GetIntOrDefault("Content-Length", 0);
            var body = new byte[length];
            int have = Math.Min(length, (int)received.Length - headLength - 4);
            Array.Copy(received.GetBuffer(), headLength + 4, body, 0, have);
            while (have < length)
            {
                int read = await stream.ReadAsync(body.AsMemory(have));
                if (read == 0)
                {
                    return null;
                }
                have += read;
            }
            request.SetSalt(body);
            return request;
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                listener.Stop();
            }
        }
    }
}

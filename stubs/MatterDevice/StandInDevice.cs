// Stand-in for a Matter device, which isn't here: it answers over BLE (DevicePeripheral, its BTP end)
// and over UDP on this machine. Each whole Matter message that arrives goes to Answer, and what
// Answer returns goes back the same way.
using System.Net;
using System.Net.Sockets;

namespace MatterDevice;

public partial class StandInDevice : IDisposable
{
    private UdpClient udp;

    public StandInDevice()
    {
        Peripheral = new DevicePeripheral(this);
        Answer = AnswerMatter;
        AddOperationalCredentialsCommands();
        AddCommissioningCommands();
    }

    /// <summary>The device's BLE side, for BtpConnection.</summary>
    public DevicePeripheral Peripheral { get; }

    /// <summary>Where each Matter message arrives; its results are the replies, in order.</summary>
    public Func<byte[], IEnumerable<byte[]>> Answer { get; set; }

    /// <summary>How many of the next messages are lost before they reach Answer (a lossy link).</summary>
    public int Lose { get; set; }

    internal IEnumerable<byte[]> Receive(byte[] message)
    {
        if (Lose > 0)
        {
            Lose--;
            return [];
        }
        return Answer(message);
    }

    /// <summary>Starts answering on UDP at 127.0.0.1, on a port the OS chooses, and gives that endpoint.</summary>
    public IPEndPoint ListenUdp()
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = ServeUdpAsync(udp);
        return (IPEndPoint)udp.Client.LocalEndPoint;
    }

    private async Task ServeUdpAsync(UdpClient client)
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await client.ReceiveAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            foreach (byte[] reply in Receive(received.Buffer))
            {
                await client.SendAsync(reply, reply.Length, received.RemoteEndPoint);
            }
        }
    }

    public void Dispose()
    {
        udp?.Dispose();
        Peripheral.Dispose();
    }
}

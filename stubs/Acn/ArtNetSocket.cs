// Replaces the Art-Net socket of the Acn library (not served here): a UDP socket on port 6454
// that raises NewPacket, on its receiving thread, for each valid Art-Net datagram.
using Acn.ArtNet.Packets;
using Acn.Rdm;
using Acn.Sockets;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Acn.Rdm
{
    /// <summary>
    /// An RDM device id; the program only uses the empty one.
    /// </summary>
    public class UId
    {
        public static readonly UId Empty = new UId();

        private UId()
        {
        }
    }
}

namespace Acn.Sockets
{
    public class RdmEndPoint : IPEndPoint
    {
        internal const int ArtNetPort = 6454;

        public RdmEndPoint(IPAddress address) : base(address, ArtNetPort)
        {
        }
    }

    public class NewPacketEventArgs<T> : EventArgs
    {
        public T Packet { get; }

        public NewPacketEventArgs(T packet)
        {
            Packet = packet;
        }
    }
}

namespace Acn.ArtNet.Sockets
{
    public class ArtNetSocket
    {
        private Socket socket;

        public event EventHandler<NewPacketEventArgs<ArtNetPacket>> NewPacket;

        public bool PortOpen { get; private set; }

        public ArtNetSocket(UId rdmId)
        {
        }

        /// <summary>
        /// Binds the Art-Net port on localIp with broadcast enabled and starts receiving. Send
        /// without an end point goes to 255.255.255.255.
        /// </summary>
        public void Open(IPAddress localIp, IPAddress localSubnetMask)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(localIp, RdmEndPoint.ArtNetPort));

            PortOpen = true;
            new Thread(receive) { IsBackground = true, Name = "Art-Net" }.Start(socket);
        }

        private void receive(object state)
        {
            Socket receiving = (Socket)state;
            byte[] buffer = new byte[2048];
            while (socket == receiving)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = receiving.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                ArtNetPacket packet = ArtNetPacket.read(buffer, length);
                if (packet != null)
                {
                    NewPacket?.Invoke(this, new NewPacketEventArgs<ArtNetPacket>(packet));
                }
            }
        }

        public void Send(ArtNetPacket packet)
        {
            Send(packet, new RdmEndPoint(IPAddress.Broadcast));
        }

        public void Send(ArtNetPacket packet, RdmEndPoint endPoint)
        {
            socket.SendTo(packet.toArray(), endPoint);
        }

        public void Close()
        {
            PortOpen = false;
            Socket closing = socket;
            socket = null;
            if (closing != null)
            {
                closing.Close();
            }
        }
    }
}

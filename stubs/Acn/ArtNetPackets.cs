// Replaces the Art-Net packets of the Acn library (not served here). ArtPoll is written and ArtDmx
// read in the Art-Net wire format: "Art-Net" and a zero byte, the OpCode little-endian, the
// protocol version 14 high byte first, then the packet's own fields.
using System;
using System.IO;
using System.Text;

namespace Acn.ArtNet
{
    public enum ArtNetOpCodes
    {
        Poll = 0x2000,
        Dmx = 0x5000
    }
}

namespace Acn.ArtNet.Packets
{
    public abstract class ArtNetPacket
    {
        private static readonly byte[] id = Encoding.ASCII.GetBytes("Art-Net\0");
        private const int headerLength = 12;
        private const byte protocolVersion = 14;

        public ArtNetOpCodes OpCode { get; }

        protected ArtNetPacket(ArtNetOpCodes opCode)
        {
            OpCode = opCode;
        }

        protected virtual void writeData(BinaryWriter writer)
        {
        }

        internal byte[] toArray()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(id);
                    writer.Write((ushort)OpCode);
                    writer.Write((byte)0);
                    writer.Write(protocolVersion);
                    writeData(writer);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Null for a datagram that is not Art-Net, has another op code or is cut short.
        /// </summary>
        internal static ArtNetPacket read(byte[] data, int length)
        {
            if (length < headerLength)
            {
                return null;
            }
            for (int i = 0; i < id.Length; i++)
            {
                if (data[i] != id[i])
                {
                    return null;
                }
            }

            switch ((ArtNetOpCodes)(data[8] | data[9] << 8))
            {
                case ArtNetOpCodes.Dmx:
                    return ArtNetDmxPacket.read(data, headerLength, length);
                default:
                    return null;
            }
        }
    }

    public class ArtNetDmxPacket : ArtNetPacket
    {
        /// <summary>
        /// The 15-bit port address: Net in the high byte, SubUni in the low byte.
        /// </summary>
        public short Universe { get; set; }
        public byte[] DmxData { get; set; } = new byte[0];

        public short Length
        {
            get { return (short)DmxData.Length; }
        }

        public ArtNetDmxPacket() : base(ArtNetOpCodes.Dmx)
        {
        }

        internal static ArtNetDmxPacket read(byte[] data, int offset, int length)
        {
            if (length < offset + 6)
            {
                return null;
            }
            int dataLength = data[offset + 4] << 8 | data[offset + 5];
            if (length < offset + 6 + dataLength)
            {
                return null;
            }

            ArtNetDmxPacket packet = new ArtNetDmxPacket();
            packet.Universe = (short)((data[offset + 3] & 0x7F) << 8 | data[offset + 2]);
            packet.DmxData = new byte[dataLength];
            Array.Copy(data, offset + 6, packet.DmxData, 0, dataLength);
            return packet;
        }
    }

    public class ArtPollPacket : ArtNetPacket
    {
        /// <summary>
        /// Bit 1 asks nodes to send ArtPollReply whenever their conditions change.
        /// </summary>
        public byte TalkToMe { get; set; } = 0x02;

        /// <summary>
        /// The lowest diagnostics priority that nodes should send.
        /// </summary>
        public byte Priority { get; set; } = 0x10;

        public ArtPollPacket() : base(ArtNetOpCodes.Poll)
        {
        }

        protected override void writeData(BinaryWriter writer)
        {
            writer.Write(TalkToMe);
            writer.Write(Priority);
        }
    }
}

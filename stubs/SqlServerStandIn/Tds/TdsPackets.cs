// Stand-in for SQL Server: TDS packet I/O (8-byte packet header, messages split over packets and joined again).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace SqlServerStandIn.Tds
{
    /// <summary>One whole TDS message: the type and status of its first packet, and its joined payload.</summary>
    internal sealed class TdsMessage
    {
        public byte Type;
        public byte Status;
        public byte[] Payload;
    }

    /// <summary>Joins the TDS packets of one byte stream (the socket, or one MARS session) into messages,
    /// and splits outgoing messages into packets.</summary>
    internal sealed class TdsPackets
    {
        public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        public const byte StatusEom = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;
        public const int HeaderSize = 8;

        private byte[] buffer = new byte[16384];
        private int length;
        private MemoryStream message;
        private byte messageType, messageStatus;

        /// <summary>Takes bytes as they arrive and returns the messages they complete.</summary>
        public List<TdsMessage> Add(ReadOnlySpan<byte> data)
        {
            if (length + data.Length > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + data.Length));
            data.CopyTo(buffer.AsSpan(length));
            length += data.Length;

            var messages = new List<TdsMessage>();
            int pos = 0;
            while (length - pos >= HeaderSize)
            {
                int size = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(pos + 2));
                if (size < HeaderSize) throw new InvalidDataException($"Bad TDS packet length {size}.");
                if (length - pos < size) break;
                if (message == null)
                {
                    message = new MemoryStream();
                    messageType = buffer[pos];
                    messageStatus = buffer[pos + 1];
                }
                message.Write(buffer, pos + HeaderSize, size - HeaderSize);
                if ((buffer[pos + 1] & StatusEom) != 0)
                {
                    messages.Add(new TdsMessage { Type = messageType, Status = messageStatus, Payload = message.ToArray() });
                    message = null;
                }
                pos += size;
            }
            Buffer.BlockCopy(buffer, pos, buffer, 0, length - pos);
            length -= pos;
            return messages;
        }

        /// <summary>Splits a message into packets of at most packetSize bytes, the last one marked EOM.</summary>
        public static IEnumerable<byte[]> Split(byte type, byte[] data, int offset, int count, int packetSize, ushort spid)
        {
            int room = packetSize - HeaderSize;
            byte packetId = 1;
            for (int done = 0; ; done += room)
            {
                int n = Math.Min(room, count - done);
                bool last = done + n >= count;
                var packet = new byte[HeaderSize + n];
                packet[0] = type;
                packet[1] = last ? StatusEom : (byte)0;
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), spid);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset + done, packet, HeaderSize, n);
                yield return packet;
                if (last) yield break;
            }
        }
    }
}

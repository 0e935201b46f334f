// Stand-in for SQL Server: MARS session multiplexing (SMP) over one connection.
// 16-byte header, SYN/ACK/FIN/DATA, per-session sequence numbers and windows; each session carries its own stream
// of TDS packets.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace SqlServerStandIn.Tds
{
    internal sealed class SmpMux
    {
        private const byte Smid = 0x53, Syn = 0x01, Ack = 0x02, Fin = 0x04, Data = 0x08;
        private const int HeaderSize = 16;
        private const uint Window = 4;   // DATA packets the client may send beyond the last one received

        private sealed class SmpSession
        {
            public uint SentSeq;                  // last DATA sequence number sent
            public uint PeerHighWater;            // highest sequence number the client lets us send
            public uint ReceivedSeq;              // last DATA sequence number received
            public uint HighWater = Window;       // highest sequence number we let the client send
            public readonly Queue<byte[]> Waiting = new Queue<byte[]>();   // TDS packets held back by the window
            public readonly TdsPackets Packets = new TdsPackets();
        }

        private readonly Stream stream;
        private readonly Dictionary<ushort, SmpSession> sessions = new Dictionary<ushort, SmpSession>();
        private byte[] buffer = new byte[16384];
        private int length;

        public SmpMux(Stream stream) { this.stream = stream; }

        /// <summary>Takes bytes read from the connection; returns the TDS messages they complete, with their session.</summary>
        public List<(ushort Sid, TdsMessage Message)> Receive(ReadOnlySpan<byte> data)
        {
            if (length + data.Length > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + data.Length));
            data.CopyTo(buffer.AsSpan(length));
            length += data.Length;

            var messages = new List<(ushort, TdsMessage)>();
            int pos = 0;
            while (length - pos >= HeaderSize)
            {
                var header = buffer.AsSpan(pos, HeaderSize);
                byte flags = header[1];
                ushort sid = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(2));
                int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(4));
                uint seq = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(8));
                uint window = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12));
                if (header[0] != Smid || size < HeaderSize) throw new InvalidDataException("Bad SMP packet.");
                if (length - pos < size) break;

                if (flags == Syn)
                    sessions[sid] = new SmpSession { PeerHighWater = window };
                else if (flags == Fin)
                    sessions.Remove(sid);
                else if (sessions.TryGetValue(sid, out var s))
                {
                    s.PeerHighWater = window;
                    if (flags == Data)
                    {
                        s.ReceivedSeq = seq;
                        foreach (var m in s.Packets.Add(buffer.AsSpan(pos + HeaderSize, size - HeaderSize))) messages.Add((sid, m));
                        if ((int)(s.HighWater - s.ReceivedSeq) < 2)
                        {
                            s.HighWater = s.ReceivedSeq + Window;
                            WritePacket(Ack, sid, s.SentSeq, s.HighWater, ReadOnlySpan<byte>.Empty);
                        }
                    }
                    SendWaiting(sid, s);
                }
                else throw new InvalidDataException($"SMP packet for unknown session {sid}.");
                pos += size;
            }
            Buffer.BlockCopy(buffer, pos, buffer, 0, length - pos);
            length -= pos;
            return messages;
        }

        /// <summary>Queues the TDS packets of one response on a session and sends what the client's window allows;
        /// the rest goes out as the client acknowledges.</summary>
        public void Send(ushort sid, IEnumerable<byte[]> packets)
        {
            if (!sessions.TryGetValue(sid, out var s)) return;   // the client closed the session
            foreach (var p in packets) s.Waiting.Enqueue(p);
            SendWaiting(sid, s);
        }

        private void SendWaiting(ushort sid, SmpSession s)
        {
            while (s.Waiting.Count > 0 && (int)(s.PeerHighWater - s.SentSeq) > 0)
            {
                s.SentSeq++;
                WritePacket(Data, sid, s.SentSeq, s.HighWater, s.Waiting.Dequeue());
            }
        }

        private void WritePacket(byte flags, ushort sid, uint seq, uint window, ReadOnlySpan<byte> payload)
        {
            var packet = new byte[HeaderSize + payload.Length];
            packet[0] = Smid;
            packet[1] = flags;
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), sid);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), (uint)packet.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), seq);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), window);
            payload.CopyTo(packet.AsSpan(HeaderSize));
            stream.Write(packet);
        }
    }
}

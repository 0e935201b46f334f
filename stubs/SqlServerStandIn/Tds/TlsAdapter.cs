// Stand-in for SQL Server: the stream under SslStream that carries the TLS handshake inside TDS packets.
// During the handshake it wraps and unwraps TDS PRELOGIN packets (type 0x12); afterwards raw TLS records pass through.
using System;
using System.Buffers.Binary;
using System.IO;

namespace SqlServerStandIn.Tds
{
    internal sealed class TlsAdapter : Stream
    {
        private readonly Stream inner;
        private int packetLeft;   // payload bytes of the current handshake packet not yet read

        public TlsAdapter(Stream inner) { this.inner = inner; }

        /// <summary>True until the handshake is over.</summary>
        public bool Handshaking { get; set; } = true;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!Handshaking) return inner.Read(buffer, offset, count);
            while (packetLeft == 0)
            {
                var header = new byte[TdsPackets.HeaderSize];
                inner.ReadExactly(header);
                packetLeft = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - TdsPackets.HeaderSize;
                if (packetLeft < 0) throw new InvalidDataException("Bad TDS packet length during the TLS handshake.");
            }
            int n = inner.Read(buffer, offset, Math.Min(count, packetLeft));
            packetLeft -= n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!Handshaking) { inner.Write(buffer, offset, count); return; }
            foreach (var packet in TdsPackets.Split(TdsPackets.PreLogin, buffer, offset, count, 4096, 0)) inner.Write(packet);
        }

        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

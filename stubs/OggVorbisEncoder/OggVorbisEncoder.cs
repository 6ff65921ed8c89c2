// Stand-in for the OggVorbisEncoder package (not served here), with only the members
// OggVorbisWriter calls. It is NOT a Vorbis encoder. The file it writes is a real Ogg container
// (pages with CRC, granule positions, begin and end of stream) whose first two packets are a
// Vorbis identification header and a comment header, followed by a placeholder instead of the
// Vorbis setup header, then audio packets holding plain uncompressed 16-bit little-endian PCM,
// channels interleaved. Ogg tools can walk it, but Vorbis players and decoders (NVorbis
// included) refuse it at the setup header. The quality setting changes nothing.
using System.Text;

namespace OggVorbisEncoder;

/// <summary>Stream settings given to the encoder.</summary>
public sealed class VorbisInfo
{
    public int Channels { get; private init; }

    public int SampleRate { get; private init; }

    public static VorbisInfo InitVariableBitRate(int channels, int sampleRate, float quality)
    {
        if (channels < 1 || channels > 255 || sampleRate < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(channels), "Unsupported channel count or sample rate.");
        }

        return new VorbisInfo { Channels = channels, SampleRate = sampleRate };
    }
}

/// <summary>User comments; this stand-in writes none.</summary>
public sealed class Comments
{
}

/// <summary>One packet of the logical stream.</summary>
public sealed class OggPacket
{
    internal OggPacket(byte[] data, long granulePosition, bool endOfStream = false)
    {
        Data = data;
        GranulePosition = granulePosition;
        EndOfStream = endOfStream;
    }

    internal byte[] Data { get; }

    internal long GranulePosition { get; }

    internal bool EndOfStream { get; }
}

/// <summary>One Ogg page, header and body, ready to be written.</summary>
public sealed class OggPage
{
    internal OggPage(byte[] header, byte[] body)
    {
        Header = header;
        Body = body;
    }

    public byte[] Header { get; }

    public byte[] Body { get; }
}

/// <summary>Builds the three header packets.</summary>
public static class HeaderPacketBuilder
{
    private const string Vendor = "Oblezo stand-in (PCM, not Vorbis)";

    public static OggPacket BuildInfoPacket(VorbisInfo info)
    {
        using var data = new MemoryStream();
        using var w = new BinaryWriter(data);
        w.Write((byte)1);
        w.Write(Encoding.ASCII.GetBytes("vorbis"));
        w.Write(0u);
        w.Write((byte)info.Channels);
        w.Write((uint)info.SampleRate);
        w.Write(0);
        // The nominal bitrate is that of the PCM the packets really hold.
        w.Write(info.SampleRate * info.Channels * 16);
        w.Write(0);
        // Block sizes 256 and 2048, then the framing bit.
        w.Write((byte)0xB8);
        w.Write((byte)1);
        w.Flush();
        return new OggPacket(data.ToArray(), 0);
    }

    public static OggPacket BuildCommentsPacket(Comments comments)
    {
        using var data = new MemoryStream();
        using var w = new BinaryWriter(data);
        w.Write((byte)3);
        w.Write(Encoding.ASCII.GetBytes("vorbis"));
        w.Write((uint)Vendor.Length);
        w.Write(Encoding.ASCII.GetBytes(Vendor));
        w.Write(0u);
        w.Write((byte)1);
        w.Flush();
        return new OggPacket(data.ToArray(), 0);
    }

    /// <summary>A placeholder where the Vorbis setup header (codebooks) would be.</summary>
    public static OggPacket BuildBooksPacket(VorbisInfo info)
    {
        var data = new byte[] { 5, (byte)'v', (byte)'o', (byte)'r', (byte)'b', (byte)'i', (byte)'s', 0 };
        return new OggPacket(data, 0);
    }
}

/// <summary>Turns audio into packets: here, one packet of 16-bit PCM per write.</summary>
public sealed class ProcessingState
{
    private readonly VorbisInfo _info;
    private readonly Queue<OggPacket> _packets = new();
    private byte[]? _pending;
    private long _pendingGranule;
    private long _granule;

    private ProcessingState(VorbisInfo info)
    {
        _info = info;
    }

    public static ProcessingState Create(VorbisInfo info) => new(info);

    /// <summary>Takes `count` samples from each channel buffer.</summary>
    public void WriteData(float[][] channels, int count)
    {
        var data = new byte[count * _info.Channels * 2];
        var pos = 0;
        for (var i = 0; i < count; i++)
        {
            for (var c = 0; c < _info.Channels; c++)
            {
                var sample = (short)Math.Round(Math.Clamp(channels[c][i], -1f, 1f) * short.MaxValue);
                data[pos++] = (byte)sample;
                data[pos++] = (byte)(sample >> 8);
            }
        }

        // The last packet is held back until it is known whether it ends the stream.
        _granule += count;
        if (_pending != null)
        {
            _packets.Enqueue(new OggPacket(_pending, _pendingGranule));
        }

        _pending = data;
        _pendingGranule = _granule;
    }

    public void WriteEndOfStream()
    {
        _packets.Enqueue(new OggPacket(_pending ?? [], _granule, endOfStream: true));
        _pending = null;
    }

    public bool PacketOut(out OggPacket packet)
    {
        return _packets.TryDequeue(out packet!);
    }
}

/// <summary>Packs packets into Ogg pages.</summary>
public sealed class OggStream
{
    /// <summary>A page is sent once its body reaches this size, unless forced earlier.</summary>
    private const int PageBodyTarget = 4096;

    private static readonly uint[] CrcTable = BuildCrcTable();

    private readonly int _serial;
    private readonly List<byte> _lacing = [];
    private readonly List<byte> _body = [];
    /// <summary>Per lacing value: the granule of the packet it ends, or -1.</summary>
    private readonly List<long> _segmentGranule = [];
    private int _sequence;
    private bool _endOfStream;
    private bool _continued;

    public OggStream(int serialNumber)
    {
        _serial = serialNumber;
    }

    public void PacketIn(OggPacket packet)
    {
        var length = packet.Data.Length;
        // Lacing: 255 for each full segment, then the remainder (0 when the length is a multiple).
        for (; length >= 255; length -= 255)
        {
            _lacing.Add(255);
            _segmentGranule.Add(-1);
        }

        _lacing.Add((byte)length);
        _segmentGranule.Add(packet.GranulePosition);
        _body.AddRange(packet.Data);
        _endOfStream |= packet.EndOfStream;
    }

    public bool PageOut(out OggPage page, bool force)
    {
        page = null!;
        if (_lacing.Count == 0 || (!force && _body.Count < PageBodyTarget && _lacing.Count < 255))
        {
            return false;
        }

        // Up to 255 segments per page; a packet cut there continues on the next page. As in
        // libogg, the first page holds the identification header alone.
        var segments = Math.Min(_lacing.Count, 255);
        if (_sequence == 0)
        {
            segments = Math.Min(segments, _lacing.FindIndex(l => l < 255) + 1);
        }
        var bodyLength = 0;
        var granule = -1L;
        for (var i = 0; i < segments; i++)
        {
            bodyLength += _lacing[i];
            granule = _segmentGranule[i] >= 0 ? _segmentGranule[i] : granule;
        }

        var packetEnds = _lacing[segments - 1] < 255;
        var last = packetEnds && segments == _lacing.Count;
        var header = new byte[27 + segments];
        Encoding.ASCII.GetBytes("OggS").CopyTo(header, 0);
        header[5] = (byte)((_continued ? 1 : 0) | (_sequence == 0 ? 2 : 0) | (last && _endOfStream ? 4 : 0));
        // The granule of the last packet ending on the page; -1 when none ends there.
        BitConverter.TryWriteBytes(header.AsSpan(6), granule);
        BitConverter.TryWriteBytes(header.AsSpan(14), _serial);
        BitConverter.TryWriteBytes(header.AsSpan(18), _sequence++);
        header[26] = (byte)segments;
        for (var i = 0; i < segments; i++)
        {
            header[27 + i] = _lacing[i];
        }

        var body = _body.GetRange(0, bodyLength).ToArray();
        var crc = Crc(0, header);
        crc = Crc(crc, body);
        BitConverter.TryWriteBytes(header.AsSpan(22), crc);

        _lacing.RemoveRange(0, segments);
        _segmentGranule.RemoveRange(0, segments);
        _body.RemoveRange(0, bodyLength);
        _continued = !packetEnds;
        page = new OggPage(header, body);
        return true;
    }

    private static uint Crc(uint crc, byte[] data)
    {
        foreach (var b in data)
        {
            crc = (crc << 8) ^ CrcTable[((crc >> 24) ^ b) & 0xFF];
        }

        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        // Ogg's CRC-32: polynomial 0x04C11DB7, no reflection, zero start value.
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var r = i << 24;
            for (var bit = 0; bit < 8; bit++)
            {
                r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
            }

            table[i] = r;
        }

        return table;
    }
}

// A plain stand-in for a Siemens S7 PLC, for tests and tries: no real device is here. It answers a
// subset of S7 on <ip>:102 from data blocks held as byte arrays: the COTP
// connect, setup communication (PDU at most 240), Read Var and Write Var of bytes and bits, and
// the CPU status from SZL 0x0424.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace S7PlcStandIn;

public sealed class StandInPlc : IDisposable
{
    private const int MaxPduSize = 240;

    private readonly IPAddress _ip;
    private readonly Dictionary<int, byte[]> _dbs;
    private readonly List<TcpClient> _clients = [];
    private TcpListener? _listener;

    public StandInPlc(string ip, params (int Number, int Size)[] dbs)
    {
        _ip = IPAddress.Parse(ip);
        _dbs = dbs.ToDictionary(db => db.Number, db => new byte[db.Size]);
    }

    /// <summary>
    /// The CPU status byte: 0x08 RUN, 0x04 STOP, or any other value.
    /// </summary>
    public byte Status { get; set; } = 0x08;

    /// <summary>
    /// The memory of a data block itself; lock it to change several bytes at once.
    /// </summary>
    public byte[] Db(int number) => _dbs[number];

    /// <summary>
    /// Listens on port 102 until <see cref="SwitchOff"/>.
    /// </summary>
    public void SwitchOn()
    {
        var listener = new TcpListener(_ip, 102);
        listener.Start();
        lock (_clients) _listener = listener;
        _ = AcceptAsync(listener);
    }

    /// <summary>
    /// Stops listening and drops every connection.
    /// </summary>
    public void SwitchOff()
    {
        lock (_clients)
        {
            _listener?.Stop();
            _listener = null;
            _clients.ForEach(client => client.Dispose());
            _clients.Clear();
        }
    }

    public void Dispose() => SwitchOff();

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (_clients)
                {
                    if (_listener != listener)
                    {
                        client.Dispose();
                        return;
                    }
                    _clients.Add(client);
                }
                // A thread of its own for each connection, which blocks on its reads.
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) when (_listener != listener)
        {
            // switched off
        }
    }

    private void Serve(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            while (true)
            {
                var header = new byte[4];
                stream.ReadExactly(header);
                var tpdu = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 4];
                stream.ReadExactly(tpdu);
                // A connection request gets its confirm, the same TPDU with the references swapped;
                // anything else is a Data TPDU carrying one S7 message.
                byte[] answer = tpdu[1] == 0xE0
                    ? [tpdu[0], 0xD0, tpdu[4], tpdu[5], tpdu[2], tpdu[3], .. tpdu[6..]]
                    : [0x02, 0xF0, 0x80, .. Answer(tpdu[3..])];
                var length = answer.Length + 4;
                stream.Write([0x03, 0x00, (byte)(length >> 8), (byte)length, .. answer]);
            }
        }
        catch (Exception)
        {
            // the client left, or the stand-in was switched off
        }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }

    private byte[] Answer(byte[] s7)
    {
        var parametersEnd = 10 + BinaryPrimitives.ReadUInt16BigEndian(s7.AsSpan(6));
        var parameters = s7[10..parametersEnd];
        var data = s7[parametersEnd..(parametersEnd + BinaryPrimitives.ReadUInt16BigEndian(s7.AsSpan(8)))];
        if (s7[1] == 0x07)
            return Message(0x07, s7, [0x00, 0x01, 0x12, 0x08, 0x12, 0x84, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00], StatusList());
        return parameters[0] switch
        {
            0xF0 => Message(0x03, s7, [.. parameters[..6], .. PduSize(parameters)], []),
            0x04 => Message(0x03, s7, parameters[..2], Read(parameters)),
            0x05 => Message(0x03, s7, parameters[..2], Write(parameters, data)),
            _ => throw new InvalidDataException($"S7 function {parameters[0]:X2} is not served")
        };
    }

    private static byte[] PduSize(byte[] parameters)
    {
        var size = Math.Min(BinaryPrimitives.ReadUInt16BigEndian(parameters.AsSpan(6)), (ushort)MaxPduSize);
        return [(byte)(size >> 8), (byte)size];
    }

    /// <summary>
    /// The SZL 0x0424 answer: list header, then one 20-byte record whose byte 3 is the status.
    /// </summary>
    private byte[] StatusList()
    {
        var record = new byte[20];
        record[3] = Status;
        return [0xFF, 0x09, 0x00, 0x1C, 0x04, 0x24, 0x00, 0x00, 0x00, 0x14, 0x00, 0x01, .. record];
    }

    private byte[] Read(byte[] parameters)
    {
        var answer = new List<byte>();
        for (var i = 0; i < parameters[1]; i++)
        {
            var (memory, start, bit, isBit, count, code) = Locate(parameters, i);
            if (code != 0xFF)
            {
                answer.AddRange([code, 0x00, 0x00, 0x00]);
                continue;
            }
            lock (memory)
            {
                byte[] value = isBit ? [(byte)((memory[start] >> bit) & 1)] : memory[start..(start + count)];
                var length = isBit ? 1 : count * 8;
                answer.AddRange([0xFF, isBit ? (byte)0x03 : (byte)0x04, (byte)(length >> 8), (byte)length, .. value]);
                if (value.Length % 2 == 1 && i < parameters[1] - 1) answer.Add(0x00);
            }
        }
        return [.. answer];
    }

    private byte[] Write(byte[] parameters, byte[] data)
    {
        var codes = new byte[parameters[1]];
        var at = 0;
        for (var i = 0; i < codes.Length; i++)
        {
            var bits = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at + 2));
            var value = data[(at + 4)..(at + 4 + (data[at + 1] == 0x03 ? bits : bits / 8))];
            at += 4 + value.Length + (value.Length % 2 == 1 && i < codes.Length - 1 ? 1 : 0);
            var (memory, start, bit, isBit, count, code) = Locate(parameters, i);
            codes[i] = code;
            if (code != 0xFF) continue;
            lock (memory)
            {
                if (!isBit) value.AsSpan(0, count).CopyTo(memory.AsSpan(start));
                else if (value[0] != 0) memory[start] |= (byte)(1 << bit);
                else memory[start] &= (byte)~(1 << bit);
            }
        }
        return codes;
    }

    /// <summary>
    /// Finds the memory of item i: 0x0A for a DB the stand-in lacks, 0x05 past a DB's end.
    /// </summary>
    private (byte[] Memory, int Start, int Bit, bool IsBit, int Count, byte Code) Locate(byte[] parameters, int i)
    {
        var item = parameters.AsSpan(2 + i * 12, 12);
        var isBit = item[3] == 0x01;
        var count = isBit ? 1 : BinaryPrimitives.ReadUInt16BigEndian(item[4..]);
        var address = (item[9] << 16) | (item[10] << 8) | item[11];
        var (start, bit) = (address >> 3, address & 7);
        if (item[8] != 0x84 || !_dbs.TryGetValue(BinaryPrimitives.ReadUInt16BigEndian(item[6..]), out var memory))
            return ([], 0, 0, isBit, count, 0x0A);
        return (memory, start, bit, isBit, count, start + count > memory.Length ? (byte)0x05 : (byte)0xFF);
    }

    /// <summary>
    /// An answer with the header of the request's type: Ack_Data (03) adds error class and code.
    /// </summary>
    private static byte[] Message(byte messageType, byte[] request, byte[] parameters, byte[] data) =>
    [
        0x32, messageType, 0x00, 0x00, request[4], request[5],
        (byte)(parameters.Length >> 8), (byte)parameters.Length, (byte)(data.Length >> 8), (byte)data.Length,
        .. (messageType == 0x03 ? new byte[] { 0x00, 0x00 } : []), .. parameters, .. data
    ];
}

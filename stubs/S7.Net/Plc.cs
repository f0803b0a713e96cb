// Part of the replacement for the S7.Net library (the S7netplus package), which no registry here
// serves: a PLC client with only the members that Connection.S7 calls, written from those callers.
// It speaks a subset of S7 over ISO-on-TCP on port 102: the COTP connect,
// setup communication, Read Var and Write Var on data blocks, and the CPU status from SZL 0x0424.
using System.Buffers.Binary;
using System.Collections;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace S7.Net;

public class Plc(CpuType cpu, string ip, short rack, short slot) : IDisposable
{
    private const int Port = 102;

    private static readonly Regex Address =
        new(@"^DB(\d+)\.DB([XBWD])(\d+)(?:\.([0-7]))?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Held for each request and its answer, so callers on several threads take turns.
    /// </summary>
    private readonly object _lock = new();

    private TcpClient? _client;
    private NetworkStream? _stream;
    private int _pduSize;
    private ushort _pduReference;

    /// <summary>
    /// True from a successful open until Close or a failed request.
    /// </summary>
    public bool IsConnected => _stream != null;

    public void Open() => OpenAsync(CancellationToken.None).GetAwaiter().GetResult();

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        Close();
        var client = new TcpClient { NoDelay = true, ReceiveTimeout = 5000, SendTimeout = 5000 };
        try
        {
            await client.ConnectAsync(ip, Port, cancellationToken);
            // The token closes the socket, which ends a handshake that waits for an answer.
            using var registration = cancellationToken.Register(client.Dispose);
            var stream = client.GetStream();
            Send(stream, [0x11, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A, 0xC1, 2, 1, 0, 0xC2, 2, 3, (byte)(rack * 32 + slot)]);
            if (Receive(stream)[1] != 0xD0)
                throw new PlcException(ErrorCode.ConnectionError, $"{ip} refused the connection request");
            var (parameters, _) = Exchange(stream, 1, [0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0], []);
            _pduSize = BinaryPrimitives.ReadUInt16BigEndian(parameters.AsSpan(6));
            lock (_lock)
            {
                _client = client;
                _stream = stream;
            }
        }
        catch (Exception ex)
        {
            client.Dispose();
            cancellationToken.ThrowIfCancellationRequested();
            throw ex as PlcException ?? new PlcException(ErrorCode.ConnectionError, $"Cannot connect to {ip}: {ex.Message}", ex);
        }
    }

    public void Close()
    {
        lock (_lock)
        {
            _client?.Dispose();
            _client = null;
            _stream = null;
        }
    }

    public void Dispose() => Close();

    /// <summary>
    /// Reads the CPU status: 0x08 in RUN, 0x04 in STOP.
    /// </summary>
    public Task<byte> ReadStatusAsync() => Task.Run(() =>
    {
        var (_, data) = Request(7, [0x00, 0x01, 0x12, 0x04, 0x11, 0x44, 0x01, 0x00], [0xFF, 0x09, 0x00, 0x04, 0x04, 0x24, 0x00, 0x00]);
        if (data[0] != 0xFF)
            throw new PlcException(ErrorCode.ReadData, $"Reading the CPU status failed with return code {data[0]:X2}");
        // The 20-byte record follows 12 bytes of list header; its byte 3 holds the status.
        return (byte)(data[15] & 0x0F);
    });

    public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
    {
        var result = new byte[count];
        for (var done = 0; done < count;)
        {
            var chunk = Math.Min(count - done, _pduSize - 18);
            ReadItem(dataType, db, (startByteAdr + done) * 8, 0x02, chunk).CopyTo(result, done);
            done += chunk;
        }
        return result;
    }

    public void WriteBytes(DataType dataType, int db, int startByteAdr, byte[] value)
    {
        for (var done = 0; done < value.Length;)
        {
            var chunk = Math.Min(value.Length - done, _pduSize - 28);
            WriteItem(dataType, db, (startByteAdr + done) * 8, 0x02, value[done..(done + chunk)]);
            done += chunk;
        }
    }

    public void WriteBit(DataType dataType, int db, int startByteAdr, int bitAdr, bool value) =>
        WriteItem(dataType, db, startByteAdr * 8 + bitAdr, 0x01, [value ? (byte)1 : (byte)0]);

    /// <summary>
    /// Writes a bool to the bit bitAdr of the byte startByteAdr.
    /// </summary>
    public void Write(DataType dataType, int db, int startByteAdr, object value, int bitAdr) =>
        WriteBit(dataType, db, startByteAdr, bitAdr, (bool)value);

    /// <summary>
    /// Reads "DB1.DBX2.3" as bool, "DB1.DBB2" as byte, "DB1.DBW2" as ushort and "DB1.DBD2" as uint.
    /// </summary>
    public object? Read(string variable)
    {
        var (db, size, start, bit) = ParseAddress(variable);
        return size switch
        {
            'X' => ReadItem(DataType.DataBlock, db, start * 8 + bit, 0x01, 1)[0] != 0,
            'B' => ReadBytes(DataType.DataBlock, db, start, 1)[0],
            'W' => BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(DataType.DataBlock, db, start, 2)),
            _ => BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(DataType.DataBlock, db, start, 4))
        };
    }

    /// <summary>
    /// Writes to an address of the forms that <see cref="Read(string)"/> takes; a short goes to a
    /// word and an int or a float to a double word by their bits.
    /// </summary>
    public void Write(string variable, object value)
    {
        var (db, size, start, bit) = ParseAddress(variable);
        var bytes = new byte[size switch { 'W' => 2, 'D' => 4, _ => 1 }];
        switch (size)
        {
            case 'X':
                WriteBit(DataType.DataBlock, db, start, bit, Convert.ToBoolean(value));
                return;
            case 'B':
                bytes[0] = Convert.ToByte(value);
                break;
            case 'W':
                BinaryPrimitives.WriteUInt16BigEndian(bytes, value is short s ? s.ConvertToUshort() : Convert.ToUInt16(value));
                break;
            default:
                BinaryPrimitives.WriteUInt32BigEndian(bytes, value switch
                {
                    int i => i.ConvertToUInt(),
                    float f => f.ConvertToUInt(),
                    _ => Convert.ToUInt32(value)
                });
                break;
        }
        WriteBytes(DataType.DataBlock, db, start, bytes);
    }

    /// <summary>
    /// Reads an S7 string of at most varCount characters, or varCount bits from bitAdr on as a
    /// BitArray.
    /// </summary>
    public object? Read(DataType dataType, int db, int startByteAdr, VarType varType, int varCount, byte bitAdr)
    {
        switch (varType)
        {
            case VarType.S7String:
                var text = ReadBytes(dataType, db, startByteAdr, varCount + 2);
                return Encoding.ASCII.GetString(text, 2, Math.Min(text[1], varCount));
            case VarType.Bit:
                var bits = new BitArray(ReadBytes(dataType, db, startByteAdr, (bitAdr + varCount + 7) / 8));
                return new BitArray(Enumerable.Range(bitAdr, varCount).Select(i => bits[i]).ToArray());
            default:
                throw new PlcException(ErrorCode.WrongVarFormat, $"Reading {varType} is not supported");
        }
    }

    /// <summary>
    /// Fills the public fields of a new structType, in order, from the S7 layout at startByteAdr:
    /// bools packed as bits, and fields of two bytes or more on even bytes.
    /// </summary>
    public object? ReadStruct(Type structType, int db, int startByteAdr)
    {
        var places = new List<(FieldInfo Field, int Byte, int Bit)>();
        int next = 0, nextBit = 0;
        foreach (var field in structType.GetFields())
        {
            if (field.FieldType == typeof(bool))
            {
                places.Add((field, next, nextBit));
                if (++nextBit == 8) (next, nextBit) = (next + 1, 0);
                continue;
            }
            if (nextBit > 0) (next, nextBit) = (next + 1, 0);
            var size = SizeOf(field.FieldType);
            if (size > 1) next += next % 2;
            places.Add((field, next, 0));
            next += size;
        }

        var bytes = ReadBytes(DataType.DataBlock, db, startByteAdr, next + (nextBit > 0 ? 1 : 0));
        var result = Activator.CreateInstance(structType)!;
        foreach (var (field, at, bit) in places)
        {
            var span = bytes.AsSpan(at);
            field.SetValue(result, Type.GetTypeCode(field.FieldType) switch
            {
                TypeCode.Boolean => (object)((bytes[at] >> bit & 1) != 0),
                TypeCode.Byte => bytes[at],
                TypeCode.Int16 => BinaryPrimitives.ReadInt16BigEndian(span),
                TypeCode.UInt16 => BinaryPrimitives.ReadUInt16BigEndian(span),
                TypeCode.Int32 => BinaryPrimitives.ReadInt32BigEndian(span),
                TypeCode.UInt32 => BinaryPrimitives.ReadUInt32BigEndian(span),
                TypeCode.Single => BinaryPrimitives.ReadSingleBigEndian(span),
                _ => BinaryPrimitives.ReadDoubleBigEndian(span)
            });
        }
        return result;
    }

    private static int SizeOf(Type type) => Type.GetTypeCode(type) switch
    {
        TypeCode.Byte => 1,
        TypeCode.Int16 or TypeCode.UInt16 => 2,
        TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => 4,
        TypeCode.Double => 8,
        _ => throw new PlcException(ErrorCode.WrongVarFormat, $"A struct field of type {type} is not supported")
    };

    private static (int Db, char Size, int Start, int Bit) ParseAddress(string variable)
    {
        var match = Address.Match(variable);
        var size = match.Success ? char.ToUpperInvariant(match.Groups[2].Value[0]) : ' ';
        // A bit number goes with X and with no other size.
        if (!match.Success || (size == 'X') != match.Groups[4].Success)
            throw new PlcException(ErrorCode.WrongVarFormat, $"Unsupported address '{variable}'");
        return (int.Parse(match.Groups[1].Value), size, int.Parse(match.Groups[3].Value),
            match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 0);
    }

    /// <summary>
    /// Reads one item: count bytes (transport size 02) or one bit (01) at a bit address.
    /// </summary>
    private byte[] ReadItem(DataType dataType, int db, int bitAddress, byte transportSize, int count)
    {
        var (_, data) = Request(1, [0x04, 1, .. Item(dataType, db, bitAddress, transportSize, count)], []);
        if (data[0] != 0xFF)
            throw new PlcException(ErrorCode.ReadData, $"Reading DB{db} at {bitAddress / 8} failed with return code {data[0]:X2}");
        var length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2));
        // The length is in bits for bytes (04) and 1 for a bit (03).
        return data[4..(4 + (data[1] == 0x04 ? length / 8 : length))];
    }

    private void WriteItem(DataType dataType, int db, int bitAddress, byte transportSize, byte[] value)
    {
        var isBit = transportSize == 0x01;
        var length = isBit ? 1 : value.Length * 8;
        var (_, data) = Request(1, [0x05, 1, .. Item(dataType, db, bitAddress, transportSize, isBit ? 1 : value.Length)],
            [0x00, isBit ? (byte)0x03 : (byte)0x04, (byte)(length >> 8), (byte)length, .. value]);
        if (data[0] != 0xFF)
            throw new PlcException(ErrorCode.WriteData, $"Writing DB{db} at {bitAddress / 8} failed with return code {data[0]:X2}");
    }

    private static byte[] Item(DataType dataType, int db, int bitAddress, byte transportSize, int count) =>
    [
        0x12, 0x0A, 0x10, transportSize, (byte)(count >> 8), (byte)count, (byte)(db >> 8), (byte)db,
        (byte)dataType, (byte)(bitAddress >> 16), (byte)(bitAddress >> 8), (byte)bitAddress
    ];

    /// <summary>
    /// Sends one message on the open connection and returns the answer's parameters and data; a
    /// broken connection is closed and reported as a PlcException.
    /// </summary>
    private (byte[] Parameters, byte[] Data) Request(byte messageType, byte[] parameters, byte[] data)
    {
        lock (_lock)
        {
            var stream = _stream ?? throw new PlcException(ErrorCode.ConnectionError, $"Not connected to {ip}");
            try
            {
                return Exchange(stream, messageType, parameters, data);
            }
            catch (Exception ex) when (ex is not PlcException)
            {
                Close();
                throw new PlcException(ErrorCode.ConnectionError, $"Connection to {ip} lost: {ex.Message}", ex);
            }
        }
    }

    private (byte[] Parameters, byte[] Data) Exchange(NetworkStream stream, byte messageType, byte[] parameters, byte[] data)
    {
        var reference = ++_pduReference;
        Send(stream, [0x02, 0xF0, 0x80, 0x32, messageType, 0, 0, (byte)(reference >> 8), (byte)reference,
            (byte)(parameters.Length >> 8), (byte)parameters.Length, (byte)(data.Length >> 8), (byte)data.Length,
            .. parameters, .. data]);
        var answer = Receive(stream)[3..];
        // An Ack_Data header carries two more bytes, the error class and code.
        var header = answer[1] == 0x03 ? 12 : 10;
        if (header == 12 && (answer[10] != 0 || answer[11] != 0))
            throw new PlcException(ErrorCode.ReadData, $"The PLC answered with error {answer[10]:X2}{answer[11]:X2}");
        var parametersEnd = header + BinaryPrimitives.ReadUInt16BigEndian(answer.AsSpan(6));
        return (answer[header..parametersEnd], answer[parametersEnd..(parametersEnd + BinaryPrimitives.ReadUInt16BigEndian(answer.AsSpan(8)))]);
    }

    /// <summary>
    /// Sends one TPKT packet.
    /// </summary>
    private static void Send(NetworkStream stream, byte[] payload)
    {
        var length = payload.Length + 4;
        stream.Write([0x03, 0x00, (byte)(length >> 8), (byte)length, .. payload]);
    }

    /// <summary>
    /// Receives one TPKT packet and returns what follows its header.
    /// </summary>
    private static byte[] Receive(NetworkStream stream)
    {
        var header = new byte[4];
        stream.ReadExactly(header);
        var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 4];
        stream.ReadExactly(body);
        return body;
    }
}

/*
 * Reads and writes one data block of a Siemens PLC through the S7.Net Plc obtained from
 * S7Plc.GetPlc, with the block number fixed at construction. Typed readers and writers either
 * build an S7.Net address string through GenAddress or move raw bytes and handle big-endian order
 * themselves; most return zero, false, empty or default, or do nothing, while the link is down
 * instead of throwing. ReadValue picks a typed reader from a TIA type name, and ReadBatchNode
 * decodes many same-typed items from one byte-range read. Watch registers a model by offset, and
 * InitWatch gives it a timer that polls through ReadValueAsync, caches the value and fires
 * callbacks, one tick at a time across all watches.
 */
using System.Text;
using S7.Net;
using System.Collections;
using System.Web;

namespace Connection.S7;

/// <summary>
/// 操PLC的DBx
/// </summary>
public class S7PlcDb
{
    private readonly Plc _netplc; // NET plc instance
    private readonly S7Plc _s7plc;
    //DB块编号
    private readonly int _id;
    //监控回调的集合，当监控的信号变化时，就会调用对应的回调，不过你要设置间隔时间，就是检测的频率，时间比较短的话，就不能调用内部线程方法了。
    private readonly Dictionary<string, WatchModel> _watchCallbacks;
    /// <summary>
    /// One timer per watched offset, using the same keys as _watchCallbacks; an offset that already
    /// has a timer is never given a second one.
    /// </summary>
    private readonly Dictionary<string, System.Threading.Timer> _watchTimers;
    /// <summary>
    /// Last value read per offset, used by IgnoreSame; it is concurrent because timer callbacks on
    /// pool threads write it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object?> _cachedValues;
    //semaphore 是一个信号量。
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public S7PlcDb(S7Plc s7Plc, int id)
    {
        _s7plc = s7Plc;
        // The S7.Net instance is fetched once and kept, so every later read and write of this
        // object goes through this same instance.
        _netplc = s7Plc.GetPlc();
        _id = id;
        _watchCallbacks = [];
        _watchTimers = [];
        _cachedValues = new();
        // Both dictionaries are empty at this point, so this call starts no timers; timers start
        // when Watch adds models.
        InitWatch();
    }

    // 监控的方法
    private void InitWatch()
    {
        // Runs again on every Watch call; keys that already have a timer are skipped, so only
        // newly added models get one.
        foreach (var (key, wm) in _watchCallbacks)
        {
            if (!_watchTimers.ContainsKey(key))
            {
                // dueTime 0 makes the first poll run immediately, then one runs every wm.Interval.
                _watchTimers[key] = new System.Threading.Timer(callback: async _ =>
                {
                    // A tick while the PLC is stopped or disconnected is skipped without touching
                    // the cache, so the first read after reconnecting is compared with the last
                    // value seen before the drop.
                    if (!_s7plc.IsRunning || !_s7plc.IsConnected || !_netplc.IsConnected)
                    {
                        return;
                    }

                    // All watches share one semaphore, so the reads and callbacks of different
                    // offsets run one after another and a slow read delays the rest; a tick that
                    // arrives while another runs waits instead of overlapping.
                    await _semaphore.WaitAsync();
                    try
                    {
                        var val = await ReadValueAsync(wm.Offset, wm.BitLength, wm.Type);

                        // With IgnoreSame, callbacks fire only when the value differs from the
                        // cached one; the first read has no cache entry and always fires. The
                        // early return still passes through finally, so the semaphore is released.
                        if (wm.IgnoreSame && _cachedValues.TryGetValue(key, out var cachedValue) &&
                            cachedValue!.Equals(val))
                        {
                            return;
                        }

                        // The cache is updated before callbacks run, so a throwing callback does
                        // not make the same value count as new on the next tick.
                        _cachedValues[key] = val;
                        wm.Callback?.Invoke(val);
                        // ToArray copies the list first, so a callback that adds or removes
                        // callbacks does not disturb this loop.
                        foreach (var cb in wm.Callbacks.ToArray()) cb(val);
                    }
                    catch (Exception ex)
                    {
                        // A failed read (the PLC dropped) or a throwing callback is reported, and
                        // the later ticks go on.
                        Console.WriteLine("监控异常" + ex.Message);
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }, state: null, dueTime: 0, wm.Interval);
            }
        }
    }

    //通过 GenAddress 方法，可以返回特定数据类型在 PLC 中读取和写入时需要使用的地址字符串表示。
    private string GenAddress<T>(string offset)
    {
        //get the DB value
        var db = $"DB{_id}.DB";
        //get the data type shortform S X B W D L R G 
        var t = Type.GetTypeCode(typeof(T)) switch
        {
            TypeCode.Boolean => "X",
            TypeCode.SByte or TypeCode.Byte => "B",
            TypeCode.Int16 or TypeCode.UInt16 => "W",
            TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => "D", //TIA 中Single，Float，real都是一个东西
            TypeCode.Int64 or TypeCode.UInt64 => "L",
            TypeCode.Double => "G",
            _ => throw new ArgumentException($"不支持的类型: {typeof(T)}")
        };
        //get the offset value
        return $"{db}{t}{offset}";
    }


    /// <summary>
    /// 根据offset地址读取字符串
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <param name="length"></param>
    /// <returns></returns>
    public string ReadString(int offset, int length = 254)
    {
        // Disconnected gives an empty string rather than an exception.
        if (!_netplc.IsConnected) return string.Empty;
        // S7.Net reads an S7String of up to length characters; NUL characters are stripped, so
        // padding never reaches the caller.
        return ((string)_netplc.Read(DataType.DataBlock, _id, offset, VarType.S7String, length, 0)!).Replace("\0", "");
    }
    /// <summary>
    /// A char array has no length header, so exactly length bytes are read from offset; ASCII
    /// decoding turns any byte above 127 into '?', and NUL padding is removed.
    /// </summary>
    public string ReadCharArrayAsString(int offset, int length = 254)
    {
        if (!_netplc.IsConnected) return string.Empty;
        // 直接读取原始字节
        byte[] bytes = _netplc.ReadBytes(DataType.DataBlock, _id, offset, length);
        // 手动解码 ASCII
        return System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");
    }

    /// <summary>
    /// 返回连续的BIT
    /// </summary>
    /// <param name="db">DBx</param>
    /// <param name="offset">起始地址</param>
    /// <param name="count">位数量</param>
    /// <returns>返回的BitArray类型</returns>
    public BitArray ReadContinuousBytes(int db, int offset, int count)
    {
        // Unlike the other readers, the block number comes from the argument rather than this
        // object's block, and the connection is not checked; count bits are read starting at byte
        // offset.
        return (BitArray)_netplc.Read(DataType.DataBlock, db, offset, VarType.Bit, count, 0)!;
    }

    /// <summary>
    /// 从PLC中读取一个Bool值.
    /// </summary>
    /// <param name="offset">要读取的Bool值的地址</param>
    /// <returns>从PLC中读取到的Bool值</returns>
    public bool ReadBool(string offset)
    {
        if (!_netplc.IsConnected) return false;
        // offset has the form "byte.bit", so "3.2" on block 5 reads "DB5.DBX3.2".
        return (bool)_netplc.Read($"DB{_id}.DBX{offset}")!;
    }

    /// <summary>
    /// 读取单个byte值
    /// </summary>
    /// <param name="offset">起始偏移量，如 "10"</param>
    /// <returns>读取的byte值</returns>
    public byte ReadByte(string offset)
    {
        // Only the byte part is used, so "10" and "10.3" both read byte 10. This reader does not
        // check the connection, and a non-numeric offset throws FormatException.
        var start = int.Parse(offset.Split('.')[0]);
        var bytes = _netplc.ReadBytes(DataType.DataBlock, _id, start, 1);
        return bytes[0];
    }

    /// <summary>
    /// 读取Double类型
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <returns>双精度类型</returns>

    public double ReadDouble(string offset)
    {
        // offset must be a whole byte number here because it goes through int.Parse; "10.0"
        // throws.
        if (!_netplc.IsConnected) return 0.0;
        // The PLC holds LReal big-endian, as WriteDouble writes it.
        var bytes = _netplc.ReadBytes(DataType.DataBlock, _id, int.Parse(offset), 8);
        return Utils.GetDouble(bytes, 0);
    }

    /// <summary>
    /// 读取Float类型
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <returns>浮点型</returns>
    public float ReadFloat(string offset)
    {
        if (!_netplc.IsConnected) return 0.0f;
        // GenAddress<float> builds a double-word address: offset "20" on block 5 gives
        // "DB5.DBD20". S7.Net returns that double word as a uint, and ConvertToFloat reinterprets
        // its bits as an IEEE float.
        uint raw = (uint)_netplc.Read(GenAddress<float>(offset))!;
        return raw.ConvertToFloat();
    }

    /// <summary>
    /// 读取Short类型
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <returns>短整型</returns>

    public short ReadShort(string offset)
    {
        if (!_netplc.IsConnected) return 0;
        // PLC 返回的是无符号的 ushort 原始值
        // 直接当作数值使用时负数会不正确
        // 所以读取 ushort 后再转换成 short
        ushort raw = (ushort)_netplc.Read(GenAddress<short>(offset))!;
        // Reinterprets the 16 bits as signed: raw 65535 becomes -1, while 32767 stays 32767.
        return raw.ConvertToShort();
    }

    /// <summary>
    /// 读取dint 类型 -2147483648 到 2147483647
    /// </summary>
    /// <param name="offset"></param>
    public int ReadDInt(string offset)
    {
        if (!_netplc.IsConnected) return 0;
        uint raw = (uint)_netplc.Read(GenAddress<int>(offset))!;
        // Same reinterpretation for 32 bits: raw 4294967295 becomes -1.
        return raw.ConvertToInt();
    }

    /// <summary>
    /// 读取Int类型
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <returns>整型类型 -32768 -> 32767</returns>
    public short ReadInt(string offset)
    {
        if (!_netplc.IsConnected) return 0;
        // Same read and conversion as ReadShort, since a TIA Int is a signed 16-bit value.
        ushort raw = (ushort)_netplc.Read(GenAddress<short>(offset))!;
        return raw.ConvertToShort();
    }

    /// <summary>
    ///  读取UInt类型
    /// </summary>
    /// <param name="offset"></param>
    /// <returns></returns>
    public ushort ReadUInt(string offset)
    {
        if (!_netplc.IsConnected) return 0;
        // No sign conversion is needed, because the raw 16-bit word already is the unsigned value.
        return (ushort)_netplc.Read(GenAddress<ushort>(offset))!;
    }

    /// <summary>
    /// 读取UDInt类型
    /// </summary>
    /// <param name="offset"></param>
    /// <returns></returns>
    public uint ReadUDInt(string offset)
    {
        if (!_netplc.IsConnected) return 0;
        // The raw 32-bit double word already is the unsigned value.
        return (uint)_netplc.Read(GenAddress<uint>(offset))!;
    }


    /// <summary>
    /// 读取日期时间类型
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <returns>时间类型</returns>

    public DateTime ReadDateTime(string offset)
    {
        // Disconnected returns default(DateTime). The 12 bytes follow the layout that
        // WriteDateTime produces.
        if (!_netplc.IsConnected) return default;
        // 固定读取12字节
        var bytes = _netplc.ReadBytes(DataType.DataBlock, _id, int.Parse(offset), 12);

        // 手动解析每个字节
        int year = (bytes[0] << 8) | bytes[1];    // 年份(2字节，大端序)
        int month = bytes[2];                      // 月份
        int day = bytes[3];                        // 日期
        // bytes[4] = 星期
        int hour = bytes[5];                       // 小时
        int minute = bytes[6];                     // 分钟
        int second = bytes[7];                     // 秒
        // The nanosecond field is big-endian, as the PLC stores it. Dividing by 1,000,000 gives
        // milliseconds, so 500,000,000 becomes 500 ms.
        int nanosec = Utils.GetInt(bytes, 8); // 纳秒(4字节)

        // Integer division drops nanoseconds below one millisecond. The weekday byte is not used,
        // and a block holding month 0 or day 0 makes the DateTime constructor throw
        // ArgumentOutOfRangeException.
        return new DateTime(year, month, day, hour, minute, second, nanosec / 1000000);
    }

    /// <summary>
    /// 读取值类型,有可能是string类型的
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <param name="length"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    
    public T? ReadValue<T>(string offset, int? length = null)
    {
        // The TIA name of T picks the read; a T that TypeMap lacks is not supported.
        return (T?)ReadValue(offset, length, TypeHelper.TypeMap.FirstOrDefault(m => m.Item2 == typeof(T)).Item1);
    }

    /// <summary>
    /// 读取以GBK编码写入的PLC字符串
    /// </summary>
    /// <param name="addr">字符串起始地址 (如 "100")</param>
    /// <param name="length">最大读取长度 (保留但被忽略，使用PLC头中的长度)</param>
    /// <returns>解码后的字符串</returns>
    public string ReadStringGBK(string addr, int length = 254)
    {
        // 1. 解析地址偏移量 (例如从 "100.0" 提取 100)
        // 确保传入的addr适用于p.Read()直接读取起始字节
        if (addr.Contains('.')) addr = addr.Split('.')[0];

        // "100.0" has been cut to "100" above; a non-numeric address throws FormatException. This
        // method does not check the connection first.
        int offset = int.Parse(addr);

        string str = string.Empty;

        // 2. 读取字符串长度
        // 读取长度字节: 地址 offset+1 存储字符串实际字节长度
        string addrLengthStr = $"DB{_id}.DBB{offset + 1}";
        // In an S7String, byte offset holds the maximum length and offset+1 the actual byte count,
        // so only the second is read: offset 100 reads DBB101. The length parameter is not used.
        object lengthObj = _netplc.Read(addrLengthStr)!;
        // The DBB read yields a byte, so count is between 0 and 255; parsing its text turns it
        // into an int.
        int count = int.Parse(lengthObj.ToString()!); // 字符串字节数 
        // 3. 读取字符串数据块: 从 offset+2 开始读取 count 个字节
        byte[] buffer = _netplc.ReadBytes(DataType.DataBlock, _id, offset + 2, count);
        // GB2312 is not among the encodings .NET Core provides by default; registering the
        // code-pages provider lets Encoding.GetEncoding("GB2312") find it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // 4. 逐字节解析，处理 ASCII 和 双字节字符
        for (int i = 0; i < count; i++)
        {
            // 检查当前字节是否为双字节字符的起始字节 (大于127)
            if (buffer[i] > 127)
            {
                // 将两个字节转换为GB2312编码的字符
                var charBytes = new byte[] { buffer[i], buffer[i + 1] };
                // A byte above 127 starts a two-byte GB2312 character, so it and the next byte are
                // decoded together: UrlEncode turns them into percent escapes, and UrlDecode with
                // GB2312 turns these back into text. With count 3 and bytes 0x41, 0xB0, 0xA1, 'A'
                // is taken alone, then the last two bytes form one character, and the loop ends
                // after two iterations.
                string gb2312Char = HttpUtility.UrlDecode(HttpUtility.UrlEncode(charBytes),
                    Encoding.GetEncoding("GB2312"));
                str += gb2312Char;
                // 移动到总循环计数器: 消耗两个字节
                i++; // 经过 for 循环的 i++，总共跳过 2 个字节
            }
            else
            {
                // 单字节ASCII字符：直接转换
                byte[] asciiByte = [buffer[i]];
                // Bytes 0 to 127 map one-to-one to ASCII characters.
                string singleChar = Encoding.ASCII.GetString(asciiByte);
                str += singleChar;
            }
        }

        // The result holds one piece per decoded character, joined in order.
        return str;
    }

    /// <summary>
    /// 获取一个字节数组中特定位置的比特值。
    /// </summary>
    /// <param name="bytes">包含比特的字节数组。</param>
    /// <param name="byteIndex">字节数组中的索引（从0开始）。</param>
    /// <param name="bitInByteIndex">字节内的比特索引（从0开始，通常是0-7）。</param>
    /// <returns>指定位置的比特值（如果为1则为true，如果为0则为false）。</returns>
    /// <exception cref="ArgumentNullException">当输入字节数组为 null 时抛出。</exception>
    /// <exception cref="ArgumentOutOfRangeException">当 byteIndex 或 bitInByteIndex 超出范围时抛出。</exception>
    private static bool GetBitFromByteArray(byte[] bytes, int byteIndex, int bitInByteIndex)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        if (byteIndex < 0 || byteIndex >= bytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(byteIndex), $"字节索引超出范围。");
        }

        if (bitInByteIndex < 0 || bitInByteIndex > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(bitInByteIndex), "字节内的位索引必须在0到7之间。");
        }

        byte targetByte = bytes[byteIndex];

        // Bit 0 is the least significant: byte 0x05 with bit 2 gives mask 0x04 and true, while bit
        // 1 gives mask 0x02 and false.
        byte mask = (byte)(1 << bitInByteIndex);

        return (targetByte & mask) != 0;
    }

    /// <summary>
    /// 批量读取多个不同类型和偏移量的PLC数据。
    /// </summary>
    /// <param name="batchNode">包含节点信息的批量节点对象。</param>
    /// <returns>一个字典，键是节点名称，值是读取到的值。</returns>
    /// <exception cref="Exception">当 PLC 未连接、节点信息为空或读取操作失败时抛出。</exception>
    public Dictionary<string, object?> ReadBatchNode(S7PlcNode batchNode)
    {
        // Unlike the single-value readers, a disconnected PLC is an error here, not a default
        // result.
        if (!_netplc.IsConnected)
        {
            throw new Exception("PLC未连接，无法执行批量读取操作。");
        }

        // A null node, null items or an empty item list throws before anything is read.
        if (batchNode?.Items == null || batchNode.Items.Count == 0)
        {
            throw new Exception("批量读取操作失败：节点信息或节点项目列表为空。");
        }

        var results = new Dictionary<string, object?>();

        // Every failure inside, the explicit throws included, reaches the outer handler at the end
        // and is rethrown with DB, offset and type added, so callers get one Exception whose
        // InnerException chain holds the detail.
        try
        {
            // 1. 解析起始地址和类型信息
            if (!int.TryParse(batchNode.Offset, out int startOffset))
            {
                // The start offset must be a whole byte number; "10.0" fails here.
                throw new Exception($"批量读取操作失败：无效的起始地址格式 '{batchNode.Offset}'。");
            }

            // 将 TIA 类型转换为 C# 类型和大小
            Type? csharpType = TypeHelper.ConvertTiaTypeToCSharpType(batchNode.Type);
            // A TIA type name that TypeHelper cannot map stops the whole batch.
            if (csharpType == null)
            {
                throw new Exception($"批量读取操作失败：不支持的TIA类型 '{batchNode.Type}'。");
            }

            int numItems = batchNode.Items.Count;
            int readSizeBytes;
            int elementSizeBytes = 0; // 初始化元素大小为0

            // 计算总的读取字节数
            if (csharpType == typeof(bool))
            {
                // Bools are packed eight per byte starting at bit 0 of the start byte, so the byte
                // count rounds up: 10 items need (10+7)/8 = 2 bytes.
                readSizeBytes = (numItems + 7) / 8;
            }
            else
            {
                elementSizeBytes = TypeHelper.GetTypeLength(batchNode.Type);
                if (elementSizeBytes <= 0)
                {
                    throw new Exception($"批量读取操作失败：无法确定类型 '{batchNode.Type}' 的大小。");
                }
                // Other types lie back to back: 4 items of a 2-byte type read 8 bytes.
                readSizeBytes = numItems * elementSizeBytes;
            }

            if (readSizeBytes == 0 && numItems > 0)
            {
                throw new Exception($"批量读取警告：类型 '{batchNode.Type}' 的计算读取字节为0，但有 {numItems} 个项目。");
            }

            if (readSizeBytes == 0 && numItems == 0)
            {
                return results;
            }

            // The block number comes from the node, not from this object's block, and one request
            // covers all items.
            byte[] rawResults = _netplc.ReadBytes(DataType.DataBlock, batchNode.Db, startOffset, readSizeBytes);

            if (rawResults == null || rawResults.Length < readSizeBytes)
            {
                throw new Exception($"批量读取操作失败：从PLC读取数据不足。期望 {readSizeBytes} 字节，实际得到 {(rawResults != null ? rawResults.Length : 0)} 字节。DB: {batchNode.Db}, Offset: {startOffset}");
            }

            // 2. 解析每个子地址的值
            for (int i = 0; i < numItems; i++)
            {
                string itemName = batchNode.Items[i];
                object? value = null;
                int elementByteOffsetInRaw = 0; // 子地址数据在 rawResults 中的起始索引 (字节)

                if (csharpType != typeof(bool))
                {
                    // Item i starts at i times the element size, so item 3 of a 2-byte type starts
                    // at index 6. Bools keep 0 here and use the bit position below.
                    elementByteOffsetInRaw = i * elementSizeBytes;
                }


                try
                {
                    if (csharpType == typeof(bool))
                    {
                        // Item i is bit i % 8 of byte i / 8, so item 9 is bit 1 of byte 1.
                        int currentByteIndexInRaw = i / 8;
                        int currentBitInByteIndex = i % 8;

                        if (currentByteIndexInRaw < rawResults.Length)
                        {
                            value = GetBitFromByteArray(rawResults, currentByteIndexInRaw, currentBitInByteIndex);
                        }
                        else
                        {
                            throw new Exception($"批量读取警告：尝试读取bool值 '{itemName}' 时，字节索引 {currentByteIndexInRaw} 超出读取范围 {rawResults.Length}。");
                        }
                    }
                    else if (csharpType == typeof(byte))
                    {
                        value = rawResults[elementByteOffsetInRaw];
                    }
                    else if (csharpType == typeof(sbyte))
                    {
                        // Reinterprets the byte as signed: 255 becomes -1.
                        value = unchecked((sbyte)rawResults[elementByteOffsetInRaw]);
                    }
                    else if (csharpType == typeof(short) || csharpType == typeof(ushort) ||
                             csharpType == typeof(int) || csharpType == typeof(uint) ||
                             csharpType == typeof(float) || csharpType == typeof(double))
                    {
                        byte[] elementBytes = new byte[elementSizeBytes];
                        if (elementByteOffsetInRaw + elementSizeBytes > rawResults.Length)
                        {
                            throw new IndexOutOfRangeException($"读取节点 '{itemName}' ({csharpType.Name}) 时数据越界: 需要从索引 {elementByteOffsetInRaw} 读取 {elementSizeBytes} 字节，但总字节数只有 {rawResults.Length}。");
                        }

                        Array.Copy(rawResults, elementByteOffsetInRaw, elementBytes, 0, elementSizeBytes);

                        // The PLC stores multi-byte values big-endian, so on a little-endian host
                        // the bytes are reversed before BitConverter reads them: 0x01, 0x02 as a
                        // 16-bit value gives 258.
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(elementBytes);
                        }

                        if (csharpType == typeof(short)) value = BitConverter.ToInt16(elementBytes, 0);
                        else if (csharpType == typeof(ushort)) value = BitConverter.ToUInt16(elementBytes, 0);
                        else if (csharpType == typeof(int)) value = BitConverter.ToInt32(elementBytes, 0);
                        else if (csharpType == typeof(uint)) value = BitConverter.ToUInt32(elementBytes, 0);
                        else if (csharpType == typeof(float)) value = BitConverter.ToSingle(elementBytes, 0);
                        else if (csharpType == typeof(double)) value = BitConverter.ToDouble(elementBytes, 0);
                    }
                    else
                    {
                        // Any mapped type outside the list above is rejected for each item.
                        throw new Exception($"批量读取警告：节点 '{itemName}' 的类型 '{batchNode.Type}' (C#: {csharpType.Name}) 解析逻辑未实现。");
                    }

                    // Dictionary.Add throws on a repeated item name, and the handlers below wrap
                    // that like any other failure, so duplicate names fail the whole batch.
                    results.Add(itemName, value);
                }
                catch (IndexOutOfRangeException ex)
                {
                    throw new Exception($"批量读取解析错误：节点 '{itemName}'（索引 {i}）尝试访问的字节范围 [{elementByteOffsetInRaw} - {elementByteOffsetInRaw + elementSizeBytes - 1}] 超出原始字节数组边界 (长度: {rawResults.Length})。详细信息: {ex.Message}", ex);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    throw new Exception($"批量读取解析错误：节点 '{itemName}'（索引 {i}）参数超出范围。详细信息: {ex.Message}", ex);
                }
                catch (Exception ex) // 捕获其他可能的异常，确保明确报错
                {
                    // Catches the remaining cases, the explicit throws for bool range and
                    // unhandled types included, so every per-item failure message names the item.
                    throw new Exception($"批量读取解析时发生未知错误：节点 '{itemName}'。详细信息: {ex.Message}", ex);
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"批量读取操作失败：DB={batchNode.Db}, Offset={batchNode.Offset}, Type={batchNode.Type}。错误: {ex.Message}", ex);
        }

        return results;
    }

    /// <summary>
    /// 读取值类型,有可能是string类型的
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <param name="length"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    
    public object? ReadValue(string offset, int? length = null,string? t = null)
    {
        // 遇到 "char[]" 时按字符串读取
        if (t == "char[]")
            return ReadCharArrayAsString(int.Parse(offset), length ?? 254);

        // A null or unknown TIA name falls back to object, which matches no branch below: while
        // disconnected this returns null, and while connected it throws ArgumentException.
        var csharpTypeFromTia = TypeHelper.ConvertTiaTypeToCSharpType(t);
        var returnType = csharpTypeFromTia ?? typeof(object); // 如果转换失败，作为一个回退
        
        // Array types are refused before the connection check, so this throws even while
        // disconnected.
        if (returnType.IsArray)
        {
            throw new ArgumentException($"类型{returnType}不支持,请使用基础数据类型");
        }

        // Disconnected returns the type's zero value boxed, such as 0 for int or false for bool;
        // for string it returns null, not the empty string that ReadString would give.
        if (!_netplc.IsConnected) return GetDefaultValue(returnType);

        object returnVal;

        if (returnType == typeof(bool))
        {
            returnVal = ReadBool(offset);
        }
        else if (returnType == typeof(byte))
        {
            returnVal = ReadByte(offset);
        }
        else if (returnType == typeof(short))
        {
            // short goes through ReadShort so that negative values keep their sign.
            returnVal = ReadShort(offset);
        }
        else if (returnType == typeof(ushort))
        {
            returnVal = ReadUInt(offset);
        }
        else if (returnType == typeof(int))
        {
            returnVal = ReadDInt(offset);
        }
        else if (returnType == typeof(uint))
        {
            returnVal = ReadUDInt(offset);
        }
        else if (returnType == typeof(float))
        {
            returnVal = ReadFloat(offset);
        }
        else if (returnType == typeof(double))
        {
            returnVal = ReadDouble(offset);
        }
        else if (returnType == typeof(string))
        {
        
            // A null or zero length falls back to ReadString's default of 254.
            if (length != null && length != 0)
            {
                // offset must be a whole byte number here, as in the char[] case.
                returnVal = ReadString(int.Parse(offset),length.Value);
            }
            else
            {
                returnVal = ReadString(int.Parse(offset));
            }
        }
        else if (returnType == typeof(DateTime))
        {
            returnVal = ReadDateTime(offset);
        }
        else
        {
            throw new ArgumentException($"类型{returnType}不支持,请使用基础数据类型");
        }

        return returnVal;
    }

    /// <summary>
    /// Task.Run moves the blocking S7.Net call onto a thread-pool thread, so awaiting does not
    /// block the caller; the PLC round trip is still waited for. This binds to the
    /// ReadValue&lt;T&gt; overload with a length, which resolves the TIA name through TypeMap.
    /// </summary>
    public async Task<T?> ReadValueAsync<T>(string offset, int? length = null)
    {
        return await Task.Run(() => ReadValue<T>(offset, length));
    }

    public async Task<object?> ReadValueAsync(string offset, int? length = null, string? t = null)
    {
        // The watch timers use this overload, passing each model's offset, bit length and type
        // name.
        return await Task.Run(() => ReadValue(offset, length,t));
    }


    /// <summary>
    /// 读取指定的值类型
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <typeparam name="T">返回生成类型</typeparam>
    /// <returns>泛型</returns>

    public T ReadValue<T>(string offset)
    {
        // A call with only an offset binds here rather than to the overload with an optional
        // length, since C# prefers the candidate whose optional parameters are not omitted. The
        // value S7.Net returns for the GenAddress address is cast straight to T, with no sign or
        // float conversion.
        if (!_netplc.IsConnected) return default!;
        return (T)_netplc.Read(GenAddress<T>(offset))!;
    }

    /// <summary>
    /// 读取结构体
    /// </summary>
    /// <param name="startAdr"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>

    public T? ReadStruct<T>(int startAdr)
        where T : class
    {
        if (!_netplc.IsConnected) return default;
        // A disconnected PLC gives null; otherwise the S7.Net result is returned when it is a T,
        // and null when it is not.
        return _netplc.ReadStruct(typeof(T), _id, startAdr) as T;
    }

    private object? GetDefaultValue(Type type)
    {
        // 如果类型是值类型，则返回一个新实例，否则返回null
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    /// <summary>
    /// 写入模板
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <param name="value">要写入的值</param>
    /// <typeparam name="T">数据类型</typeparam>
    public bool WriteValue<T>(string offset, T value)
    {
        // Disconnected returns false without trying to write.
        if (!_netplc.IsConnected) return false;
        try
        {
            // Strings go to WriteString with the offset as a whole byte number and the default
            // length. Other types use the GenAddress address, so a type GenAddress does not know
            // throws and ends as false.
            if (Type.GetTypeCode(typeof(T)) == TypeCode.String)
            {
                WriteString(Convert.ToInt32(offset), value!.ToString()!);
            }
            else
            {
                _netplc.Write(GenAddress<T>(offset), value!);
            }

            return true;
        }
        catch
        {
            // Any failure, such as an unsupported type or an offset that does not parse, becomes
            // false and the exception is not kept.
            return false;
        }
    }


    /// <summary>
    /// 写入dint 类型 -2147483648 到 2147483647
    /// </summary>
    /// <param name="offset">目标地址</param>
    /// <param name="value"></param>
    public void WriteDInt(string offset, int value)
    {
        if (!_netplc.IsConnected) return;
        // S7.Net writes a double-word address as a uint, so the int's bits are reinterpreted: -1
        // is sent as 4294967295, and ReadDInt turns it back into -1.
        uint newValue = Conversion.ConvertToUInt(value);
        _netplc.Write(GenAddress<int>(offset), newValue);
    }

    /// <summary>
    ///  写入UInt类型
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="value"></param>
    public void WriteUInt(string offset, ushort value)
    {
        if (!_netplc.IsConnected) return;
        _netplc.Write(GenAddress<ushort>(offset), value);
    }

    /// <summary>
    /// 写入UDInt类型
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="value"></param>
    public void WriteUDInt(string offset, uint value)
    {
        if (!_netplc.IsConnected) return;
        _netplc.Write(GenAddress<uint>(offset), value);
    }

    /// <summary>
    /// 写入int类型 -32768 -> 32767
    /// </summary>
    /// <param name="offset">目标地址</param>
    /// <param name="value"></param>
    public void WriteShort(string offset, short value)
    {
        if (!_netplc.IsConnected) return;
        // The 16 bits are kept: -1 is sent as 65535.
        ushort newvalue = Conversion.ConvertToUshort(value);
        _netplc.Write(GenAddress<short>(offset), newvalue);
    }


    /// <summary>
    /// 写入float类型
    /// </summary>
    /// <param name="offset">目标地址</param>
    /// <param name="value">写入的值</param>
    public void WriteFloat(string offset, float value)
    {
        if (!_netplc.IsConnected) return;
        // The float's IEEE bit pattern is sent as a uint, so 1.0f goes out as 0x3F800000.
        uint newValue = Conversion.ConvertToUInt(value);
        _netplc.Write(GenAddress<float>(offset), newValue);
    }

    /// <summary>
    /// 写入double类型
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <param name="value">写入的值</param>

    public void WriteDouble(string offset, double value)
    {
        if (!_netplc.IsConnected) return;
        // Big-endian, the PLC's order, which ReadDouble reads.
        byte[] bytes = BitConverter.GetBytes(value);
        // 1.0 goes out as 3F F0 00 00 00 00 00 00. offset must be a whole byte number, as it is
        // parsed with int.Parse.
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        // 将字节数组写入 PLC
        _netplc.WriteBytes(DataType.DataBlock, _id, int.Parse(offset), bytes);
    }

    /// <summary>
    /// 写入时间到plc
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <param name="value">写入的值</param>

    public bool WriteDateTime(string offset, DateTime value)
    {
        if (!_netplc.IsConnected) return false;
        try
        {
            // 共写入 12 个字节：年(2字节)、月、日、星期、小时、分钟、秒和纳秒(4字节)。
            byte[] bytes = new byte[12];
            // Year is split with the high byte first, matching how ReadDateTime joins bytes 0 and
            // 1.
            bytes[0] = (byte)(value.Year >> 8);
            bytes[1] = (byte)value.Year;
            bytes[2] = (byte)value.Month;
            bytes[3] = (byte)value.Day;
            // DayOfWeek counts Sunday as 0, so Sunday is written as 7 and Monday to Saturday keep
            // 1 to 6.
            bytes[4] = value.DayOfWeek == DayOfWeek.Sunday ? (byte)7 : (byte)value.DayOfWeek;
            bytes[5] = (byte)value.Hour;
            bytes[6] = (byte)value.Minute;
            bytes[7] = (byte)value.Second;
            // The largest value, 999 * 1,000,000 = 999,000,000, fits in an int; it is stored
            // big-endian, as the PLC reads it.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(8), value.Millisecond * 1000000);
            // 250 ms becomes 250,000,000 ns; ticks below one millisecond are dropped.
            _netplc.WriteBytes(DataType.DataBlock, _id, int.Parse(offset), bytes);
            return true;
        }
        catch
        {
            // Any error, an offset that int.Parse rejects included, gives false.
            return false;
        }
    }

    /// <summary>
    /// 写入字符串到plc
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <param name="value">写入的值</param>
    /// <param name="length"></param>
    public bool WriteString(int offset, string value, int length = 254)
    {
        if (!_netplc.IsConnected) return false;
        try
        {
            // The byte image comes from Utils.ConvertStringToByteArray with the given length and
            // is written from offset in one request.
            byte[] byteArray = Utils.ConvertStringToByteArray(value, length);
            _netplc.WriteBytes(DataType.DataBlock, _id, offset, byteArray);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 写入字符串到plc
    /// </summary>
    /// <param name="offset">起始地址</param>
    /// <param name="value">写入的值</param>
    /// <param name="length"></param>
    public bool WriteString(string offset, string value, int length = 254)
    {
        // A non-numeric offset such as "10.0" returns false without contacting the PLC, because &&
        // stops before the write.
        return int.TryParse(offset, out int startAdr) && WriteString(startAdr, value, length);
    }


    /// <summary>
    /// 写入BOOL类型
    /// </summary>
    /// <param name="offset">目标地址</param>
    /// <param name="value">写入的值</param>
    /// <returns>返回写入状态</returns>

    public bool WriteBool(string offset,bool value)
    {
        if (!_netplc.IsConnected) return false;
        // Utils.SplitOffset runs outside the try, so a malformed offset throws instead of
        // returning false; only a failing write becomes false.
        var (byteOffset,bit) = Utils.SplitOffset(offset);
        try
        {
            _netplc.WriteBit(DataType.DataBlock, _id, byteOffset, bit, value);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// 写入BOOL类型
    /// </summary>
    /// <param name="startAdr">起始字节地址</param>
    /// <param name="bit">位</param>
    /// <param name="value">写入的值</param>
    /// <returns>返回写入状态</returns>
    public bool WriteBool(int startAdr, int bit, bool value)
    {
        // No connection check here; any exception from the write returns false.
        try
        {
            // bit picks the bit inside byte startAdr of this object's block.
            _netplc.Write(DataType.DataBlock, _id, startAdr, value, bit);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// 读取监控的变量，当变量发生变化时，就会触发回调
    /// </summary>
    /// <param name="model">监控的模型</param>

    public void Watch(WatchModel model)
    {
        // 使用 TryAdd 方法避免重复键报错
        _watchCallbacks.TryAdd(model.Offset, model);
        // TryAdd keeps the first model for an offset, so a second Watch on the same offset is
        // ignored and its callbacks never run. InitWatch then starts a timer only for a new key.
        InitWatch();
    }

    public void Watch(S7PlcNode node, WatchModel.WatchCallbackDelegate<object?> callback)
    {
        // Built from the node's offset and type and keyed by the offset, like the other overload.
        WatchModel model = new(node.Offset, node.Type, callback);
        // 使用 TryAdd 方法避免重复键报错
        _watchCallbacks.TryAdd(model.Offset, model);
        InitWatch();
    }
    /// <summary>
    /// 停止监控某个偏移量位置的数据更改，并释放资源
    /// </summary>
    /// <param name="model">监控模型</param>

    public void UnWatch(WatchModel model)
    {
        // Keyed by offset alone, so any model with the same offset ends that watch, and an offset
        // with no timer does nothing. Dropping the cached value makes a later Watch on that offset
        // fire on its first read.
        if (_watchTimers.TryGetValue(model.Offset, out var timer))
        {
            timer.Dispose();
            _watchTimers.Remove(model.Offset);
            _watchCallbacks.Remove(model.Offset);
            _cachedValues.TryRemove(model.Offset, out _);
        }
    }
}

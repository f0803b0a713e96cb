using System.Text;

namespace Connection.S7;

public static class Utils
{
    /// <summary>
    /// 从字节数组中获取指定位索引的位值。
    /// 这个方法直接从字节数组中提取单个位，而不依赖于预先解析的单个布尔值。
    /// </summary>
    /// <param name="bytes">包含数据的字节数组。</param>
    /// <param name="byteOffset">要读取的位所在的字节偏移量（例如 95）。</param>
    /// <param name="bitOffset">字节内的位索引（0-7，例如 7 表示最高位，0 表示最低位）。</param>
    /// <returns>如果位为true则返回true；如果位为false则返回false。</returns>
    /// <exception cref="ArgumentNullException">当<paramref name="bytes"/>为null时抛出。</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// 当<paramref name="byteOffset"/>超出字节数组范围，
    /// 或者 <paramref name="bitOffset"/> 不在 0 到 7 的范围内时抛出。
    /// </exception>
    public static bool GetBit(byte[] bytes, int byteOffset, int bitOffset)
    {
        // Bit 0 is the least significant bit. For byte 0x80, bitOffset 7 gives true and bitOffset
        // 0 gives false.
        ArgumentNullException.ThrowIfNull(bytes, nameof(bytes));

        // 检查字节偏移量是否在范围内
        if (byteOffset < 0 || byteOffset >= bytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(byteOffset), "字节偏移量超出范围。");
        }

        // 检查位偏移量是否有效（0-7）
        if (bitOffset < 0 || bitOffset > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(bitOffset), "位偏移量必须在 0 到 7 之间。");
        }

        // 从字节数组中获取指定字节
        byte targetByte = bytes[byteOffset];

        // 使用位掩码提取指定位：1 << bitOffset 创建一个只在 bitOffset 位置为 1 的掩码
        // 然后用 AND 操作提取出目标位，如果结果不为0则该位为true
        return (targetByte & (1 << bitOffset)) != 0;
    }

    /// <summary>
    ///     根据大小端转换Short类型
    /// </summary>
    public static short GetShort(byte[] bytes, int startIndex)
    {
        ArgumentNullException.ThrowIfNull(bytes);
    
        if (startIndex < 0 || startIndex + 2 > bytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 Short。");
        }
    
        // Controller data is big-endian, so the two bytes are swapped on a little-endian host.
        // Example: {0x01, 0x02} gives 258.
        if (BitConverter.IsLittleEndian)
        {
            return BitConverter.ToInt16(new byte[] { bytes[startIndex + 1], bytes[startIndex] }, 0);
        }

        return BitConverter.ToInt16(bytes, startIndex);
    }

    /// <summary>
    ///     根据大小端转换Int类型
    /// </summary>
    public static int GetInt(byte[] bytes, int startIndex)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        if (startIndex < 0 || startIndex + 4 > bytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 Int。");
        }
        
        if (BitConverter.IsLittleEndian)
        {
            // Same reversal for four bytes. Example: {0x00, 0x00, 0x01, 0x00} gives 256.
            return
                BitConverter.ToInt32(new byte[] { bytes[startIndex + 3], bytes[startIndex + 2], bytes[startIndex + 1], bytes[startIndex] }, 0);
        }

        return BitConverter.ToInt32(bytes, startIndex);
    }

    /// <summary>
    ///     根据大小端转换float类型
    /// </summary>
    public static float GetFloat(byte[] bytes, int startIndex)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        if (startIndex < 0 || startIndex + 4 > bytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 Float。");
        }
        
        if (BitConverter.IsLittleEndian)
        {
            // Example: {0x3F, 0x80, 0x00, 0x00} gives 1.0f.
            return BitConverter.ToSingle(new byte[] { bytes[startIndex + 3], bytes[startIndex + 2], bytes[startIndex + 1],
                bytes[startIndex] }, 0);
        }

        return BitConverter.ToSingle(bytes, startIndex);
    }

    /// <summary>
    ///     根据大小端转换double类型
    /// </summary>
    public static double GetDouble(byte[] bytes, int startIndex)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        if (startIndex < 0 || startIndex + 8 > bytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 Double。");
        }

        if (BitConverter.IsLittleEndian)
        {
            // Reverses all eight bytes into a scratch buffer so the source array is left
            // untouched.
            var reversed = new byte[8];
            for (var i = 0; i < 8; i++)
                //读取8位
                reversed[i] = bytes[startIndex + 7 - i];
            return BitConverter.ToDouble(reversed, 0);
        }

        return BitConverter.ToDouble(bytes, startIndex);
    }

    /// <summary>
    ///     将字符串转换为PLC的S7String类型的bytes[]
    /// </summary>
    /// <param name="myString">要转换的字符串</param>
    /// <param name="length">类型的最大长度</param>
    public static byte[] ConvertStringToByteArray(string myString, int length)
    {
        // Header is [max][actual] followed by the data. "AB" with length 10 gives {10, 2, 0x41,
        // 0x42}. Convert.ToByte throws OverflowException for counts above 255, and a null string
        // throws. The actual length counts the encoded bytes.
        var bytes = Encoding.Default.GetBytes(myString);
        var aBytes = new byte[bytes.Length + 2];
        aBytes[0] = Convert.ToByte(length);
        aBytes[1] = Convert.ToByte(bytes.Length);
        // Copies all the encoded data; Encoding.Default is UTF-8, so a character may take several
        // bytes.
        for (var c = 2; c < aBytes.Length; c++) aBytes[c] = bytes[c - 2];
        return aBytes;
    }

    /// <summary>
    ///     获取PLC的S7String类型的bytes[]
    /// </summary>
    public static byte[] GetPLCStringByteArray(string str)
    {
        // 使用二进制安全的编码方式将字符串转换为字节
        var myStrBuffer = Encoding.Default.GetBytes(str);
    
        // 组合字符串的字节数组和特定的字节值
        myStrBuffer = new byte[] { 254, Convert.ToByte(myStrBuffer.Length) }.Concat(myStrBuffer)
                                                                                    .ToArray();
        // The max-length byte is always 254 and the second byte is the byte count. "AB" gives
        // {254, 2, 0x41, 0x42}.
        return myStrBuffer;
    }

    /// <summary>
    ///     获取PLC的WString类型的bytes[]
    /// </summary>
    public static byte[] GetPLCWStringByteArray(string str)
    {
        // 使用大端序的Unicode编码将字符串转换为字节数组
        var myStrBuffer = Encoding.BigEndianUnicode.GetBytes(str);
        
        // The header is two 16-bit words, the fixed maximum 508 and the character count, followed
        // by UTF-16BE text. "A" gives {0x01, 0xFC, 0x00, 0x01, 0x00, 0x41}.
        var strmaxLengthbytes = BitConverter.GetBytes((short)508); // 最大长度508到第一个赋值里去
        var strrealLengthbytes = BitConverter.GetBytes((short)str.Length);
        // The reversal is unconditional, so the header words come out big-endian only on a
        // little-endian host.
        Array.Reverse(strmaxLengthbytes);
        Array.Reverse(strrealLengthbytes);

        // 将最大长度、实际长度和字符串内容的字节数组合并
        myStrBuffer = strmaxLengthbytes
                     .Concat(strrealLengthbytes)
                     .Concat(myStrBuffer)
                     .ToArray();
        return myStrBuffer;
    }

    /// <summary>
    ///     从"1.2"转成 1、2
    /// </summary>
    public static (int, int) SplitOffset(string offset)
    {
        // Requires the "byte.bit" form: "12.3" gives (12, 3). A string without a dot throws
        // IndexOutOfRangeException, and non-numeric parts throw FormatException.
        var strOffset = offset.Split('.');
        return (int.Parse(strOffset[0]), int.Parse(strOffset[1]));
    }

    #region S7 String/WString解析工具方法 - S7 String/WString Parsing Utilities

    /// <summary>
    /// 将字符串转换为S7 String类型的字节数组。
    /// 此方法通常用于将C#字符串写入带有S7协议标头的PLC字符串变量。
    /// </summary>
    /// <param name="sourceString">要转换为字节数组的C#字符串。</param>
    /// <param name="maxLength">S7字符串变量的最大长度。这个长度会被编码到字节数组的第一个字节。</param>
    /// <returns>包含S7协议标头（最大长度和实际长度）和编码后字符串数据的字节数组。</returns>
    /// <exception cref="ArgumentNullException">当<paramref name="sourceString"/>为null时抛出。</exception>
    /// <exception cref="ArgumentException">当<paramref name="maxLength"/>为负数时抛出。</exception>
    public static byte[] ConvertToS7StringByteArray(string sourceString, int maxLength)
    {
        ArgumentNullException.ThrowIfNull(sourceString, nameof(sourceString));
    
        if (maxLength < 0)
        {
            throw new ArgumentException("最大长度不能为负数。", nameof(maxLength));
        }

        // 确保maxLength不超过S7 String的协议限制（最大254字节）
        if (maxLength > 254) maxLength = 254;

        // ASCII gives one byte per character and turns non-ASCII characters into '?'.
        byte[] contentBytes = Encoding.ASCII.GetBytes(sourceString);

        // 计算实际要包含到字节数组中的字符串数据长度。
        // 如果源字符串长度超过最大长度，则截断。
        var actualContentLength = contentBytes.Length;
        // Example: "HELLO" with maxLength 3 gives {3, 3, 'H', 'E', 'L'}. maxLength was capped at
        // 254 above, so both header bytes fit.
        if (actualContentLength > maxLength) actualContentLength = maxLength; // 截断

        // 构建最终的字节数组：[最大长度][实际长度][字符串数据]
        var result = new byte[2 + actualContentLength];
        result[0] = (byte)maxLength; // Max Length
        result[1] = (byte)actualContentLength; // Actual Length
        
        Buffer.BlockCopy(contentBytes, 0, result, 2, actualContentLength); // Copy string data
    
        return result;
    }

    /// <summary>
    /// 从S7 String类型的字节数组中解析出C#字符串。
    /// </summary>
    /// <param name="s7Bytes">包含S7协议字符串数据的字节数组。</param>
    /// <param name="startIndex">字符串数据在字节数组中的起始索引。</param>
    /// <returns>从字节数组解析出来的C#字符串。</returns>
    /// <exception cref="ArgumentNullException">当<paramref name="s7Bytes"/>为null时抛出。</exception>
    /// <exception cref="ArgumentOutOfRangeException">当<paramref name="startIndex"/>超出范围或实际字符串长度超出字节数组边界时抛出。</exception>
    public static string ParseS7String(byte[] s7Bytes, int startIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(s7Bytes, nameof(s7Bytes));
        
        if (startIndex < 0 || startIndex + 2 > s7Bytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引无效或字节数组长度不足以解析S7字符串头部。");
        }

        // The max-length byte is ignored. Only the actual-length byte decides how much is read.
        var actualLength = s7Bytes[startIndex + 1];

        if (startIndex + 2 + actualLength > s7Bytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(actualLength), "S7字符串的实际长度超出了字节数组的边界。");
        }
        
        return Encoding.ASCII.GetString(s7Bytes, startIndex + 2, actualLength);
    }

    /// <summary>
    /// 将从PLC读取的字符串地址格式（例如 "0.4", "55.5", "DBX55.5"）解析为字节偏移量和位偏移量。
    /// </summary>
    /// <param name="offsetString">要解析的字符串地址。</param>
    /// <param name="byteOffset">输出：解析出的字节偏移量。</param>
    /// <param name="bitOffset">输出：解析出的位偏移量。</param>
    /// <returns>如果解析成功则返回true，否则返回false。</returns>
    public static bool TryParseOffset(string offsetString, out int byteOffset, out int bitOffset)
    {
        byteOffset = 0;
        bitOffset = 0;

        if (string.IsNullOrWhiteSpace(offsetString))
        {
            return false;
        }

        // 移除可能的DBX前缀和空格
        string cleanOffset = offsetString.Trim();
        // "DBX55.5" becomes "55.5". A digit must follow the prefix, so "DBX" alone or "DBXa" is
        // left unchanged and then fails to parse.
        if (cleanOffset.Length > 3 && cleanOffset.Substring(0, 3).Equals("DBX", StringComparison.OrdinalIgnoreCase) && char.IsDigit(cleanOffset[3]))
        {
            cleanOffset = cleanOffset.Substring(3);
        }


        string[] parts = cleanOffset.Split('.');
        // On any failure both outputs are reset to 0. Without a dot, "55" gives (55, 0) and
        // succeeds.
        if (!int.TryParse(parts[0], out byteOffset) || byteOffset < 0)
        {
            // Bool类型的存储方式有一点不同，第一位是byte，第二位是bit
            byteOffset = 0;
            return false;
        }

        // Parts after the second are ignored, so "1.2.3" gives (1, 2).
        if (parts.Length > 1)
        {
            if (!int.TryParse(parts[1], out bitOffset) || bitOffset < 0 || bitOffset > 7)
            {
                bitOffset = 0;
                return false;
            }
        }
        return true;
    }

    #endregion
}

/*
 * Wraps one S7.Net Plc connection and adds a 100 ms poll on top of it. The poll tracks the link
 * and CPU status, raises the DeviceEvents handlers and, when enabled, reconnects up to ten times.
 * Reads come in four shapes: single nodes through cached per-DB S7PlcDb objects, runs of
 * same-typed items through ReadBatchNode, structs split into contiguous runs, and node lists
 * merged into one byte span per DB and parsed locally. Writes go either node by node, or as
 * big-endian bytes grouped by DB and packed into contiguous blocks of at most MAX_READ_CHUNK_SIZE
 * bytes. Heartbeat and ready signals run on their own 500 ms timers, and Connect or ConnectAsync
 * must come before any bulk operation.
 */
using S7.Net;
using System.Collections.Concurrent;
using System.Text;

namespace Connection.S7
{
    /// <summary>
    /// All members share the one _plc, the per-DB cache and the cached link state; the poll,
    /// heartbeat and ready timers run on thread-pool threads alongside the callers of the public
    /// methods.
    /// </summary>
    public class S7Plc(CpuType cpuType, string ip, Int16 rack = 0, Int16 slot = 1, string name = null) : DeviceEvents, IDisposable
    {
        /// <summary>
        /// Created once from the constructor arguments, with rack 0 and slot 1 unless given;
        /// reconnecting closes and reopens this same instance rather than replacing it.
        /// </summary>
        private readonly Plc _plc = new(cpuType, ip, rack, slot);
        /// <summary>
        /// 当前PLC是否正在运行
        /// </summary>
        public bool IsRunning => _connected && _status is 0x01 or 0x08;
        /// <summary>
        /// 当前PLC是否已连接
        /// </summary>
        public bool IsConnected => _connected;
        public string Name => _name;
        /// <summary>
        /// Without an explicit name, the name is "S7PLC_" followed by the ip string exactly as
        /// passed in.
        /// </summary>
        private readonly string _name = name ?? $"S7PLC_{ip}";
        /// <summary>
        /// Status poll timer; InitTimer replaces it on every connect and the cleanup methods set it
        /// to null.
        /// </summary>
        private System.Threading.Timer _timer = null;
        /// <summary>
        /// Holds one S7PlcDb per data-block number; DB creates each one on first use and returns
        /// the same instance on every later call.
        /// </summary>
        private readonly ConcurrentDictionary<int, S7PlcDb> _dbs = new();
        /// <summary>
        /// Taken by ConnectAsync and DisconnectAsync so an open and a close never overlap; Connect
        /// and Disconnect do not take it.
        /// </summary>
        private readonly SemaphoreSlim _connectionSemaphore = new(1, 1);
        /// <summary>
        /// Written by the poll on thread-pool threads and by the connect and disconnect methods,
        /// and read by callers through IsConnected and IsRunning.
        /// </summary>
        private volatile bool _connected = false;
        /// <summary>
        /// Set once by Dispose; the poll checks it first and does nothing once it is true.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Pause after each failed reconnection attempt in TryReconnectAsync; UseAutoReconnection
        /// can change it.
        /// </summary>
        private TimeSpan _reconnectionDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Largest byte count per request: reads longer than this are split, WriteRawBytes refuses
        /// longer data, and batch writes stop growing a block at this size.
        /// </summary>
        private const int MAX_READ_CHUNK_SIZE = 200;
        /// <summary>
        /// Maps each watched node to the WatchModel holding its callbacks, so a second Watch on the
        /// same node adds to the existing model and UnWatch can find it again.
        /// </summary>
        private ConcurrentDictionary<S7PlcNode, WatchModel> _watchModelsCache = [];
        /// <summary>
        /// Last CPU status byte read by CheckPlcStatusAsync; 0 means no status has been read yet,
        /// which IsRunning treats as not running.
        /// </summary>
        private byte _status = 0;
        private bool _autoReconnect = false;
        /// <summary>
        /// Counts the attempts made by TryReconnectAsync; once it reaches MAX_RECONNECTION_ATTEMPTS
        /// the loop makes no more attempts until HandleConnectionStateChangeAsync sets it back to
        /// 0.
        /// </summary>
        private int _reconnectionAttempts = 0;
        private const int MAX_RECONNECTION_ATTEMPTS = 10;

        /// <summary>
        /// 配置自动重连
        /// </summary>
        /// <param name="enable">是否启用自动重连</param>
        /// <param name="reconnectionDelay">重连延迟</param>
        public void UseAutoReconnection(bool enable = true, TimeSpan? reconnectionDelay = null)
        {
            // Only a flag: it takes effect the next time the poll sees the link drop or a poll
            // step throws, and it does not start a reconnection by itself.
            _autoReconnect = enable;
            // A null reconnectionDelay keeps the current delay, which is 1 second unless it was
            // changed earlier.
            if (reconnectionDelay.HasValue)
            {
                _reconnectionDelay = reconnectionDelay.Value;
            }
        }

        /// <summary>
        /// 初始化定时器，用于定期检查连接状态
        /// </summary>
        private void InitTimer()
        {
            // The previous timer is disposed first so repeated connects do not leave two polls
            // running side by side.
            _timer?.Dispose();
            // Fires at once (due time 0) and then every 100 ms; the async lambda runs as a
            // fire-and-forget void callback, so a slow check can overlap the next tick.
            _timer = new System.Threading.Timer(async _ =>
            {
                await CheckConnectionStatusAsync();
            }, null, 0, 100);
        }

        /// <summary>
        /// 检查连接状态并进行相应处理
        /// </summary>
        private async Task CheckConnectionStatusAsync()
        {
            // A tick that was already queued when Dispose ran must not touch the disposed objects,
            // so it returns here.
            if (_disposed)
                return;

            try
            {
                // The library's view of the link is read once, and that one snapshot drives both
                // the state handling and the decision to read the status.
                var isConnected = _plc.IsConnected;
                await HandleConnectionStateChangeAsync(isConnected);

                // The CPU status is only requested over an open link; a dropped link is left to
                // HandleConnectionStateChangeAsync.
                if (isConnected)
                {
                    await CheckPlcStatusAsync();
                }
            }
            catch (Exception ex)
            {
                OnErrorHandler(ex);
                // Exceptions from the state handling or its event handlers land here; a
                // reconnection is tried only if auto reconnect is on and the cached state already
                // says disconnected.
                if (_autoReconnect && !_connected)
                {
                    await TryReconnectAsync();
                }
            }
        }

        /// <summary>
        /// 处理连接状态变化
        /// </summary>
        private async Task HandleConnectionStateChangeAsync(bool isConnected)
        {
            // Events fire only on a transition, so with the 100 ms poll a stable link raises
            // nothing and a drop raises Disconnected once until the cached state flips back.
            if (isConnected != _connected)
            {
                _connected = isConnected;
                if (isConnected)
                {
                    OnConnectedHandler(EventArgs.Empty);
                    // Reset after OnConnectedHandler so that a later outage again gets the full
                    // MAX_RECONNECTION_ATTEMPTS.
                    _reconnectionAttempts = 0;
                }
                else
                {
                    OnDisconnectedHandler(EventArgs.Empty);
                    if (_autoReconnect)
                    {
                        // Runs inside the poll callback: the whole retry loop, delays included,
                        // finishes before this tick returns, while later ticks keep firing.
                        await TryReconnectAsync();
                    }
                }
            }
        }

        /// <summary>
        /// 检查PLC状态
        /// </summary>
        private async Task CheckPlcStatusAsync()
        {
            try
            {
                // ReadStatusAsync returns the CPU status byte; nothing happens when it matches the
                // stored value.
                var status = await _plc.ReadStatusAsync();
                if (status != _status)
                {
                    // Every change of the status byte is stored and raises the status events.
                    _status = status;
                    UpdatePlcStatus();
                }
            }
            catch (Exception ex)
            {
                OnErrorHandler(ex);
            }
        }

        /// <summary>
        /// 更新PLC状态并触发相应事件
        /// </summary>
        private void UpdatePlcStatus()
        {
            // IsRunning reads the newly stored _status, so Running is raised when the byte is 0x01
            // or 0x08 and Stoped for any other value.
            if (IsRunning)
            {
                OnRunningHandler(EventArgs.Empty);
            }
            else
            {
                OnStopedHandler(EventArgs.Empty);
            }

            if (_status == 15) //PLC停机后会显示15
            {
                // 关闭PLC和DB
                _plc.Close();
            }
            // Raised after the Running or Stoped event and after a possible Close, with the raw
            // status byte as its argument.
            OnStatusChangedHandler(_status);
        }

        /// <summary>
        /// 尝试重新连接PLC
        /// </summary>
        private async Task TryReconnectAsync()
        {
            // The loop has three exits: the link is back, auto reconnect was switched off, or ten
            // attempts have been made. With the default 1 s delay and every attempt running into
            // its 3 s timeout, it gives up after roughly 40 s.
            while (!_connected && _autoReconnect && _reconnectionAttempts < MAX_RECONNECTION_ATTEMPTS)
            {
                // Kept here, since a successful connect sets _reconnectionAttempts back to 0.
                var attempt = ++_reconnectionAttempts;

                try
                {
                    // Close runs first so OpenAsync starts from a closed link; ConnectAsync
                    // returns at once without opening if _connected is already true.
                    _plc.Close();
                    // Failures surface here as the TimeoutException or the wrapping Exception from
                    // ConnectAsync and are caught below, so one failed attempt never ends the
                    // loop.
                    await ConnectAsync(3); // 使用3秒超时

                    if (_connected)
                    {
                        Console.WriteLine($"重连成功，尝试次数：{attempt}");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    OnErrorHandler(ex);
                    Console.WriteLine($"第{_reconnectionAttempts}次重连失败：{ex.Message}");
                }

                // 等待一段时间后重试
                await Task.Delay(_reconnectionDelay);
            }
        }

        /// <summary>
        /// 使用数据块
        /// </summary>
        /// <param name="id">数据块的ID</param>
        /// <returns>S7PlcDb实例，用于操作该数据块</returns>
        public S7PlcDb DB(int id)
        {
            // GetOrAdd returns the existing S7PlcDb for a known id; if two callers race, the
            // factory may run twice, but only one instance is stored and both callers get that
            // one.
            return _dbs.GetOrAdd(id, (dbId) =>
            {
                return new S7PlcDb(this, dbId);
            });
        }

        // 辅助方法：尝试解析偏移量字符串
        private bool TryParseOffset(string offsetString, out int byteOffset, out int bitOffset)
        {
            // The outputs are zeroed first, so every false return leaves byte and bit at 0.
            byteOffset = 0; bitOffset = 0;
            if (string.IsNullOrWhiteSpace(offsetString)) return false;
            string actualOffsetString = offsetString;
            // An optional "DBX" prefix in any case is removed, but only when a digit follows it:
            // "dbx12.3" becomes "12.3", while "DBW12" stays as it is and then fails the integer
            // parse below.
            if (actualOffsetString.Length > 3 && actualOffsetString.Substring(0, 3).Equals("DBX", StringComparison.OrdinalIgnoreCase) && char.IsDigit(actualOffsetString[3]))
            {
                actualOffsetString = actualOffsetString.Substring(3);
            }
            string[] parts = actualOffsetString.Split('.');
            // Only the first two dot-separated parts are read: "12.3" gives byte 12 and bit 3,
            // "12" gives bit 0, "12.3.9" still passes with bit 3, and a negative byte such as "-5"
            // parses too.
            if (!int.TryParse(parts[0], out byteOffset)) return false;
            // A bit outside 0..7, as in "12.8", makes the whole offset invalid.
            if (parts.Length > 1) { if (!int.TryParse(parts[1], out bitOffset) || bitOffset < 0 || bitOffset > 7) return false; }
            return true;
        }

        // 辅助方法：检查两个节点是否在字节流中连续 (在读取结构体时使用)
        private bool IsNodeContiguous(S7PlcNode previousNode, S7PlcNode currentNode, int prevByteOffset, int prevBitOffset)
        {
            // Two nodes can share one batch read only if they are in the same DB and have the
            // identical Type string, because ReadBatchNode parses every item with one element
            // type.
            if (previousNode == null || currentNode == null) return false;
            if (previousNode.Db != currentNode.Db || previousNode.Type != currentNode.Type) return false;
            if (!TryParseOffset(currentNode.Offset, out int currentByteOffset, out int currentBitOffset)) return false;
            // Bools are contiguous bit by bit: a previous node at 10.7 is absolute bit 87, so the
            // next node must be at 11.0 (bit 88); 10.6 followed by 11.0 is not contiguous.
            if (previousNode.Type.Equals("Bool", StringComparison.OrdinalIgnoreCase) ||
                previousNode.Type.Equals("System.Boolean", StringComparison.OrdinalIgnoreCase) ||
                TypeHelper.ConvertTiaTypeToCSharpType(previousNode.Type) == typeof(bool))
            {
                long expectedNextBitAbsolute = prevByteOffset * 8 + prevBitOffset + 1;
                long currentBitAbsolute = currentByteOffset * 8 + currentBitOffset;
                return expectedNextBitAbsolute == currentBitAbsolute;
            }
            // Other types must sit on whole bytes with no gap: after a node at byte 10 whose type
            // length is 4, only byte 14 continues the run.
            int prevTypeLength = TypeHelper.GetTypeLength(previousNode.Type);
            // A type whose length cannot be determined ends the run, since ReadBatchNode would
            // reject it anyway.
            if (prevTypeLength <= 0) return false;
            if (prevBitOffset != 0) return false;
            if (currentBitOffset != 0) return false;
            return (prevByteOffset + prevTypeLength == currentByteOffset);
        }

        /// <summary>
        /// 从PLC读取S7PlcNodeStruct定义的结构体数据。
        /// 将尝试批量读取连续数据，并将结果填充到字典中。
        /// 返回Dictionary<string, object>：
        /// - Key为节点Title。
        /// - Value为读取到的已转换的C#类型值。如果某个字段读取或转换失败，Value将为null。
        /// - 如果整个结构体读取的核心部分（如批量块）失败，可能会抛出异常，具体取决于错误严重性和设计。
        /// </summary>
        /// <param name="plcStruct">要读取的结构体定义。</param>
        public Dictionary<string, object> ReadStruct(S7PlcNodeStruct plcStruct)
        {
            ArgumentNullException.ThrowIfNull(plcStruct, nameof(plcStruct));
            // A missing connection throws before anything is read, whereas a single field that
            // fails only becomes a null value.
            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法执行结构体读取操作。");
            }

            var resultDict = new Dictionary<string, object>();

            // A null or empty node list returns an empty dictionary, not null.
            if (plcStruct.Nodes == null || plcStruct.Count == 0)
            {
                return resultDict;
            }

            // The nodes keep the order the struct yields them and are not sorted, so only
            // neighbours in that order can be merged into one read.
            var structNodes = plcStruct.Nodes.ToList();

            int i = 0;
            while (i < structNodes.Count)
            {
                S7PlcNode currentNode = structNodes[i];

                // Null nodes and nodes that fail Validate are dropped without any key in the
                // result, whereas a bad offset below leaves a null entry.
                if (currentNode == null || !currentNode.Validate())
                {
                    i++;
                    continue;
                }

                if (!TryParseOffset(currentNode.Offset, out int startByteOffset, out int startBitOffset))
                {
                    resultDict[currentNode.Title] = null;
                    i++;
                    continue;
                }

                // Greedy look-ahead: the run grows while each next node is contiguous with the
                // last one accepted. For fields of a 2-byte type at 0, 2, 4 and 8, the run holds
                // three fields and the node at 8 starts the next round.
                var contiguousBlockNodes = new List<S7PlcNode>() { currentNode };
                int lookAheadIndex = i + 1;
                S7PlcNode previousNodeInBlock = currentNode;
                int currentBlockPrevByteOffset = startByteOffset;
                int currentBlockPrevBitOffset = startBitOffset;

                while (lookAheadIndex < structNodes.Count)
                {
                    S7PlcNode nextNode = structNodes[lookAheadIndex];
                    if (nextNode == null || !nextNode.Validate() || !IsNodeContiguous(previousNodeInBlock, nextNode, currentBlockPrevByteOffset, currentBlockPrevBitOffset))
                    {
                        break;
                    }
                    contiguousBlockNodes.Add(nextNode);

                    // IsNodeContiguous has already parsed this offset successfully, so this call
                    // mainly moves the previous byte and bit forward for the next comparison.
                    if (!TryParseOffset(nextNode.Offset, out currentBlockPrevByteOffset, out currentBlockPrevBitOffset))
                    {
                        break;
                    }
                    previousNodeInBlock = nextNode;
                    lookAheadIndex++;
                }

                if (contiguousBlockNodes.Count > 1)
                {
                    // A synthetic batch node that starts at the first field and lists the field
                    // titles as Items, so ReadBatchNode returns the values keyed by title and they
                    // can be copied straight into the result.
                    var batchNodeForRead = new S7PlcNode
                    {
                        Db = currentNode.Db,
                        Offset = currentNode.Offset,
                        Type = currentNode.Type,
                        Items = [.. contiguousBlockNodes.Select(n => n.Title)]
                    };

                    // If the batch read throws, every field of the run gets null, including fields
                    // that a single read might have returned.
                    try
                    {
                        Dictionary<string, object> blockResults = ReadBatchNode(batchNodeForRead);
                        foreach (var kv in blockResults)
                        {
                            resultDict[kv.Key] = kv.Value;
                        }
                    }
                    catch (Exception)
                    {
                        foreach (var nodeInBlock in contiguousBlockNodes)
                        {
                            resultDict[nodeInBlock.Title] = null;
                        }
                    }
                    // Moves past the whole run, so the outer loop resumes at the first node that
                    // broke contiguity.
                    i += contiguousBlockNodes.Count;
                }
                else
                {
                    try
                    {
                        // A lone field is read through the cached S7PlcDb, which interprets
                        // Offset, BitLength and Type itself; any exception becomes a null value
                        // for that title.
                        resultDict[currentNode.Title] = this.UseBlock(currentNode.Db)
                                         .ReadValue(currentNode.Offset, currentNode.BitLength, currentNode.Type);
                    }
                    catch (Exception)
                    {
                        resultDict[currentNode.Title] = null;
                    }
                    i++;
                }
            }
            return resultDict;
        }

        /// <summary>
        /// 内部方法：从PLC读取单个数据块的原始字节。
        /// </summary>
        /// <param name="db">数据块编号。</param>
        /// <param name="startAddress">起始地址。</param>
        /// <param name="size">要读取的字节数。</param>
        /// <param name="operationDescription">用于错误报告的操作描述。</param>
        /// <returns>读取到的字节数组，如果失败则返回null。</returns>
        private byte[] _ReadSingleChunkRawBytesInternal(int db, int startAddress, int size, string operationDescription)
        {
            // Every failure returns null instead of throwing, and the reason goes to
            // OnErrorHandler; callers only check for null.
            if (size <= 0)
            {
                OnErrorHandler(new ArgumentException($"请求读取的字节大小 ({size}) 无效。操作: {operationDescription}"));
                return null;
            }

            try
            {
                // A short answer also counts as a failure: the array must have exactly the
                // requested size, so callers can place chunks end to end by position.
                byte[] data = _plc.ReadBytes(DataType.DataBlock, db, startAddress, size);

                if (data == null || data.Length != size)
                {
                    string details = "";
                    if (data == null) details = "PLC返回null字节数组";
                    else details = $"期望读取 {size} 字节，但实际得到 {data.Length} 字节";
                    OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})失败: {details}。操作: {operationDescription}"));
                    return null;
                }
                return data;
            }
            catch (PlcException plcEx)
            {
                // PlcException is handled on its own so its ErrorCode goes into the reported
                // message; both paths keep the original exception as the inner exception.
                OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})时发生PLC通信错误，错误代码: {plcEx.ErrorCode}。操作: {operationDescription}。详细: {plcEx.Message}", plcEx));
                return null;
            }
            catch (Exception ex)
            {
                OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})时发生未知错误。操作: {operationDescription}。详细: {ex.Message}", ex));
                return null;
            }
        }

        /// <summary>
        /// 读取节点的原始字节数 (同步方法，尝试优化地址范围内的读取)。
        /// 依赖节点的 StartAddress和EndAddress属性来确定读取范围。
        /// 如果节点总字节长度超过单次读取限制(MAX_READ_CHUNK_SIZE)，并且autoSplit为true，
        /// 则会按最大可能大小分块读取并合并结果。
        /// </summary>
        /// <param name="node">包含要读取范围 (StartAddress, EndAddress) 的S7PlcNode对象。</param>
        /// <param name="autoSplit">如果为true，当字节长度超过最大范围时，自动分片读取。如果为false且超过限制，则返回null。</param>
        /// <returns>包含原始字节的数组，如果读取失败则返回null。</returns>
        public byte[] ReadRawBytes(S7PlcNode node, bool autoSplit = true)
        {
            ArgumentNullException.ThrowIfNull(node);
            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法读取原始字节。");
            }

            // The range is inclusive at both ends; negative or reversed bounds are reported and
            // return null rather than throwing.
            if (node.StartAddress < 0 || node.EndAddress < 0 || node.EndAddress < node.StartAddress)
            {
                OnErrorHandler(new ArgumentException($"节点 '{node.Title}' 的 StartAddress ({node.StartAddress}) 或 EndAddress ({node.EndAddress}) 无效。StartAddress 必须小于或等于 EndAddress，且两者都不能为负数。"));
                return null;
            }

            // StartAddress 10 and EndAddress 13 give 4 bytes.
            int totalLengthToRead = node.EndAddress - node.StartAddress + 1;

            // Reached only when the subtraction wraps around: StartAddress 0 and EndAddress
            // int.MaxValue give a negative total in unchecked arithmetic.
            if (totalLengthToRead <= 0)
            {
                OnErrorHandler(new ArgumentException($"节点 '{node.Title}' 计算得到的请求字节长度 ({totalLengthToRead}) 无效。"));
                return null;
            }

            string baseOperationDesc = $"节点 '{node.Title}' (DB{node.Db}, {node.StartAddress}-{node.EndAddress}, 总计{totalLengthToRead}字节)";

            // With autoSplit off, a request that is too large fails at once instead of being split
            // or cut short.
            if (!autoSplit && totalLengthToRead > MAX_READ_CHUNK_SIZE)
            {
                OnErrorHandler(new ArgumentException($"请求字节长度 ({totalLengthToRead}) 超出单次读取最大范围 ({MAX_READ_CHUNK_SIZE})，且 autoSplit 设置为 false。操作: {baseOperationDesc}"));
                return null;
            }

            if (!autoSplit || totalLengthToRead <= MAX_READ_CHUNK_SIZE)
            {
                // Reached for any request up to 200 bytes; with autoSplit false, only requests
                // that fit get this far, because larger ones returned above.
                return _ReadSingleChunkRawBytesInternal(node.Db, node.StartAddress, totalLengthToRead, baseOperationDesc);
            }
            else
            {
                // Chunks are read one after another and appended in order: 450 bytes from address
                // 0 become reads of 200 at 0, 200 at 200 and 50 at 400.
                var accumulatedData = new List<byte>(totalLengthToRead);
                int currentReadAddress = node.StartAddress;
                int remainingLengthToRead = totalLengthToRead;
                int chunkCounter = 0;

                while (remainingLengthToRead > 0)
                {
                    int bytesInThisChunk = Math.Min(remainingLengthToRead, MAX_READ_CHUNK_SIZE);
                    string chunkOpDesc = $"{baseOperationDesc}, 分块 {chunkCounter}, 地址 {currentReadAddress}, 大小 {bytesInThisChunk}";

                    byte[] chunkData = _ReadSingleChunkRawBytesInternal(node.Db, currentReadAddress, bytesInThisChunk, chunkOpDesc);

                    // One failed chunk throws away the bytes already read and the whole call
                    // returns null; that chunk's error has already been reported.
                    if (chunkData == null) return null;

                    accumulatedData.AddRange(chunkData);
                    currentReadAddress += bytesInThisChunk;
                    remainingLengthToRead -= bytesInThisChunk;
                    chunkCounter++;
                }
                return accumulatedData.ToArray();
            }
        }

        /// <summary>
        /// (异步并发版本) 读取节点的原始字节。
        /// 所有必要的分块读取请求都将并发执行。
        /// </summary>
        public async Task<byte[]> ReadRawBytesAsync(S7PlcNode node, bool autoSplit = true)
        {
            // Same checks and result contract as ReadRawBytes: null with a reported error for bad
            // ranges or failed reads, and an exception only for a null node or a missing
            // connection.
            ArgumentNullException.ThrowIfNull(node);
            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法异步读取原始字节。");
            }

            if (node.StartAddress < 0 || node.EndAddress < 0 || node.EndAddress < node.StartAddress)
            {
                OnErrorHandler(new ArgumentException($"节点 '{node.Title}' 的 StartAddress ({node.StartAddress}) 或 EndAddress ({node.EndAddress}) 无效。StartAddress 必须小于或等于 EndAddress，且两者都不能为负数。"));
                return null;
            }

            int totalLengthToRead = node.EndAddress - node.StartAddress + 1;

            if (totalLengthToRead <= 0)
            {
                OnErrorHandler(new ArgumentException($"节点 '{node.Title}' 计算得到的请求字节长度 ({totalLengthToRead}) 无效。"));
                return null;
            }

            string baseOperationDesc = $"异步读取节点 '{node.Title}' (DB{node.Db}, {node.StartAddress}-{node.EndAddress}, 总计{totalLengthToRead}字节)";

            if (!autoSplit && totalLengthToRead > MAX_READ_CHUNK_SIZE)
            {
                OnErrorHandler(new ArgumentException($"请求字节长度 ({totalLengthToRead}) 超出单次读取最大范围 ({MAX_READ_CHUNK_SIZE})，且 autoSplit 设置为 false。操作: {baseOperationDesc}"));
                return null;
            }

            if (!autoSplit || totalLengthToRead <= MAX_READ_CHUNK_SIZE)
            {
                // The blocking read runs on the thread pool so the caller's thread is not held.
                return await Task.Run(() => _ReadSingleChunkRawBytesInternal(node.Db, node.StartAddress, totalLengthToRead, baseOperationDesc));
            }
            else
            {
                // Every chunk task starts before any is awaited, so all the requests for this node
                // are in flight on the shared _plc at the same time.
                var chunkReadTasks = new List<Task<ChunkReadResult>>();
                int currentReadAddressForTaskCreation = node.StartAddress;
                int remainingLengthToProcess = totalLengthToRead;
                int chunkCounterForTaskNaming = 0;

                while (remainingLengthToProcess > 0)
                {
                    int bytesInThisChunk = Math.Min(remainingLengthToProcess, MAX_READ_CHUNK_SIZE);

                    // These copies are made on each pass so each lambda keeps its own chunk's
                    // address, size and index rather than the final values of the variables
                    // declared outside the loop.
                    int captureAddress = currentReadAddressForTaskCreation;
                    int captureDb = node.Db;
                    int captureIndex = chunkCounterForTaskNaming;
                    int captureExpectedSize = bytesInThisChunk;
                    string chunkOpDesc = $"{baseOperationDesc}, 并发分块 {captureIndex}, 地址 {captureAddress}, 大小 {captureExpectedSize}";

                    chunkReadTasks.Add(Task.Run(() =>
                    {
                        byte[] data = _ReadSingleChunkRawBytesInternal(captureDb, captureAddress, captureExpectedSize, chunkOpDesc);
                        return new ChunkReadResult
                        {
                            Index = captureIndex,
                            Data = data,
                            ExpectedSize = captureExpectedSize,
                            OperationDescription = chunkOpDesc
                        };
                    }));

                    currentReadAddressForTaskCreation += bytesInThisChunk;
                    remainingLengthToProcess -= bytesInThisChunk;
                    chunkCounterForTaskNaming++;
                }

                try
                {
                    // WhenAll waits for every chunk; chunk failures arrive as null Data rather
                    // than as exceptions, because _ReadSingleChunkRawBytesInternal catches its own
                    // errors.
                    ChunkReadResult[] results = await Task.WhenAll(chunkReadTasks);

                    var accumulatedData = new List<byte>(totalLengthToRead);
                    bool overallSuccess = true;

                    // Sorting by Index puts chunk 0 first, so each chunk's bytes land at their
                    // original positions in the assembled array.
                    foreach (var result in results.OrderBy(r => r.Index))
                    {
                        if (result.Data == null)
                        {
                            overallSuccess = false;
                            break;
                        }
                        if (result.Data.Length != result.ExpectedSize)
                        {
                            OnErrorHandler(new Exception($"异步并发读取分块 {result.OperationDescription} 数据校验失败: 期望 {result.ExpectedSize} 字节，得到 {result.Data.Length}。"));
                            overallSuccess = false;
                            break;
                        }
                        accumulatedData.AddRange(result.Data);
                    }
                    // Returns null if any chunk was missing or the wrong size; partial data is
                    // never returned.
                    return overallSuccess ? accumulatedData.ToArray() : null;
                }
                catch (Exception aggEx)
                {
                    OnErrorHandler(new Exception($"等待异步并发读取任务完成时发生聚合错误: {aggEx.Message}。操作: {baseOperationDesc}", aggEx));
                    return null;
                }
            }
        }

        /// <summary>
        /// 记录每个分块读取任务的结果，用于异步并发读取。
        /// </summary>
        private class ChunkReadResult
        {
            /// <summary>
            /// Position of the chunk in the request, used to restore byte order when the concurrent
            /// reads are joined.
            /// </summary>
            public int Index { get; set; }
            public byte[] Data { get; set; }
            /// <summary>
            /// Size this chunk must have; it is compared with Data.Length before the bytes are
            /// appended.
            /// </summary>
            public int ExpectedSize { get; set; }
            public Exception Error { get; set; }
            public string OperationDescription { get; set; }
        }

        /// <summary>
        /// 获取S7.Net的Plc实例
        /// </summary>
        /// <returns>内部使用的Plc对象</returns>
        public Plc GetPlc()
        {
            // Returns the same Plc instance that this class polls, closes and reopens, so direct
            // calls on it share that connection and its state.
            return _plc;
        }

        /// <summary>
        /// 获取指定数据块的S7PlcDb实例
        /// </summary>
        /// <param name="db">数据块ID</param>
        /// <returns>S7PlcDb实例</returns>
        public S7PlcDb UseBlock(int db)
        {
            // Another name for DB; both return the cached instance for that block number.
            return this.DB(db);
        }

        /// <summary>
        /// 读取节点数据，返回指定类型的值
        /// </summary>
        /// <typeparam name="T">返回值类型</typeparam>
        /// <param name="node">节点对象</param>
        /// <returns>节点的值，转换为指定类型</returns>
        public T ReadNode<T>(S7PlcNode node)
        {
            ArgumentNullException.ThrowIfNull(node);
            // The cast unboxes the object that ReadValue returns, so T must be exactly its runtime
            // type; asking for int when a short comes back throws InvalidCastException.
            return (T)UseBlock(node.Db).ReadValue(node.Offset, node.BitLength, node.Type);
        }

        /// <summary>
        /// 写入节点数据
        /// </summary>
        /// <param name="node">节点对象，包含要写入的值</param>
        /// <returns>写入是否成功</returns>
        public bool WriteNode(S7PlcNode node)
        {
            // A missing connection and a null Value throw, but every failure after that, including
            // an unsupported Type, is reported and returns false.
            ArgumentNullException.ThrowIfNull(node);

            // 检查PLC连接状态
            if (!this.IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法写入数据");
            }

            if (node.Value is null)
            {
                throw new InvalidOperationException("节点 " + node.Title + " 的值为空，无法写入");
            }

            try
            {
                S7PlcDb db = this.UseBlock(node.Db);
                // Type is matched case-insensitively; "double" and "datetime" are accepted here,
                // and any other name falls to the default case.
                switch (node.Type.ToLower())
                {
                    case "real"://->C#float
                        // For the cases that return true directly, success only means the call
                        // returned without throwing.
                        db.WriteFloat(node.Offset, Convert.ToSingle(node.Value));
                        return true;
                    case "string"://->C#string
                        // BitLength is passed on as the length argument of the string write.
                        return db.WriteString(node.Offset, node.Value.ToString(), node.BitLength);
                    case "bool"://->C#bool
                        return db.WriteBool(node.Offset, Convert.ToBoolean(node.Value));
                    case "int"://->C#short
                        db.WriteShort(node.Offset, Convert.ToInt16(node.Value));
                        return true;
                    case "uint"://->C#ushort
                        db.WriteUInt(node.Offset, Convert.ToUInt16(node.Value));
                        return true;
                    case "dint"://->C#int
                        db.WriteDInt(node.Offset, Convert.ToInt32(node.Value));
                        return true;
                    case "udint"://->C#uint
                        db.WriteUDInt(node.Offset, Convert.ToUInt32(node.Value));
                        return true;
                    case "double"://->C#double
                        db.WriteDouble(node.Offset, Convert.ToDouble(node.Value));
                        return true;
                    case "datetime"://->C#DateTime
                        return db.WriteDateTime(node.Offset, Convert.ToDateTime(node.Value));
                    default:
                        throw new ArgumentException($"不支持的数据类型: {node.Type}");
                }
            }
            catch (Exception ex)
            {
                this.OnErrorHandler(ex);
                Console.WriteLine($"写入节点 {node.Title} 失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 使用指定值写入节点数据
        /// </summary>
        /// <param name="node">节点对象</param>
        /// <param name="value">要写入的值</param>
        /// <returns>写入是否成功</returns>
        public bool WriteNode(S7PlcNode node, object value)
        {
            // A null node returns false here, instead of the ArgumentNullException that the
            // one-argument overload throws.
            if (node == null)
            {
                return false;
            }

            // The value is stored on the caller's node and stays there after the call, whether or
            // not the write succeeds.
            node.Value = value;
            return WriteNode(node);
        }

        /// <summary>
        /// 异步写入节点数据
        /// </summary>
        /// <param name="node">节点对象</param>
        /// <returns>写入是否成功</returns>
        public async Task<bool> WriteNodeAsync(S7PlcNode node)
        {
            // The blocking write runs on the thread pool; the exceptions WriteNode throws surface
            // when the task is awaited.
            return await Task.Run(() => WriteNode(node));
        }

        /// <summary>
        /// 异步写入节点数据
        /// </summary>
        /// <param name="node">节点对象</param>
        /// <param name="value">要写入的值</param>
        /// <returns>写入是否成功</returns>
        public async Task<bool> WriteNodeAsync(S7PlcNode node, object value)
        {
            return await Task.Run(() => WriteNode(node, value));
        }

        /// <summary>
        /// 批量写入多个节点数据
        /// </summary>
        /// <param name="nodes">要写入的节点集合</param>
        /// <returns>成功写入的节点数量</returns>
        public int WriteNodes(IEnumerable<S7PlcNode> nodes)
        {
            // A List<S7PlcNode> argument binds to the List overload below, which packs writes into
            // blocks; this loop serves other sequences and writes node by node, so one failed node
            // does not stop the rest.
            if (nodes == null)
            {
                return 0;
            }

            int successCount = 0;
            foreach (var node in nodes)
            {
                // WriteNode throws for a missing connection or a null Value, and such an exception
                // ends this loop after the earlier writes have already been done.
                if (WriteNode(node))
                {
                    successCount++;
                }
            }
            return successCount;
        }

        /// <summary>
        /// 异步批量写入多个节点数据
        /// </summary>
        /// <param name="nodes">要写入的节点集合</param>
        /// <returns>成功写入的节点数量</returns>
        public async Task<int> WriteNodesAsync(IEnumerable<S7PlcNode> nodes)
        {
            // As with WriteNodes, a List argument selects the packing List overload instead of
            // this one.
            return await Task.Run(() => WriteNodes(nodes));
        }

        /// <summary>
        /// 监控节点数据变化
        /// </summary>
        /// <param name="node">要监控的节点</param>
        /// <param name="cb">数据变化回调函数</param>
        public void Watch(S7PlcNode node, WatchModel.WatchCallbackDelegate<object> cb)
        {
            // Both the node and the callback are required.
            ArgumentNullException.ThrowIfNull(node);
            ArgumentNullException.ThrowIfNull(cb);

            // 查找是否已存在相同节点的监控对象
            var existingWatch = _watchModelsCache.FirstOrDefault(x => x.Key.Equals(node)).Value;
            // The cache is scanned with Equals, so a node counts as watched if it equals a cached
            // key; a delegate already present is ignored, since Contains compares delegates by
            // target and method.
            if (existingWatch != null)
            {
                // 如果回调已存在，则不重复添加
                if (existingWatch.Callbacks.Contains(cb))
                {
                    return;
                }
                // New callbacks join the existing model, so all callbacks for this node live on
                // one WatchModel.
                existingWatch.Callbacks.Add(cb);
            }
            else
            {
                // 创建新的监控对象
                existingWatch = new WatchModel
                {
                    Offset = node.Offset,
                    Db = node.Db,
                    Title = node.Title,
                    BitLength = node.BitLength,
                    Type = node.Type,
                    Callbacks = [cb]
                };
                // 添加到节点的监控模型列表
                _watchModelsCache.TryAdd(node, existingWatch);
            }

            // 在数据块中启动监控
            this.UseBlock(node.Db).Watch(existingWatch);
            return;
        }

        /// <summary>
        /// 取消节点数据监控
        /// </summary>
        /// <param name="node">要取消监控的节点</param>
        public void UnWatch(S7PlcNode node)
        {
            // 查找并移除节点的监控对象
            if (_watchModelsCache.TryGetValue(node, out WatchModel watchModel))
            {
                // The DB gets back the same model that was registered before the cache entry is
                // removed; a node that was never watched is ignored, and a null node makes
                // TryGetValue throw ArgumentNullException.
                this.UseBlock(node.Db).UnWatch(watchModel);
                // 移除监控对象
                _watchModelsCache.TryRemove(node, out _);
            }
            return;
        }

        /// <summary>
        /// 连接到PLC
        /// </summary>
        public void Connect()
        {
            // 初始化定时器
            this.InitTimer();
            // The poll timer starts before Open, so it is already running even if Open throws; the
            // cached flag is only set once Open returns, by the poll's handler, which raises
            // Connected.
            _plc.Open();
            HandleConnectionStateChangeAsync(_plc.IsConnected).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 异步连接到PLC
        /// </summary>
        /// <param name="timeoutSeconds">连接超时时间（秒）</param>
        public async Task ConnectAsync(int timeoutSeconds = 3)
        {
            // Shares the semaphore with DisconnectAsync, so a concurrent disconnect waits until
            // this open has finished or failed.
            await _connectionSemaphore.WaitAsync();
            try
            {
                // If already connected, this returns without restarting the timer or raising
                // BeforeConnecting, but the finally block still raises AfterConnecting with true.
                if (_connected) return;

                InitTimer();
                this.BeforeConnectingHandler(EventArgs.Empty);
                // The token cancels OpenAsync after timeoutSeconds, so 3 gives a 3 s limit and
                // leads to the TimeoutException below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                await _plc.OpenAsync(cts.Token);
                await HandleConnectionStateChangeAsync(_plc.IsConnected);
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a TimeoutException; other failures are reported and
                // rethrown wrapped, so callers always get an exception when the open fails.
                throw new TimeoutException($"连接超时，已超过{timeoutSeconds}秒");
            }
            catch (Exception ex)
            {
                OnErrorHandler(ex);
                throw new Exception("PLC连接失败", ex);
            }
            finally
            {
                // Raised on every path, success or failure, with the connection state as it
                // stands; the semaphore is released after it.
                this.AfterConnectingHandler(_connected);
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// 异步断开PLC连接
        /// </summary>
        /// <returns>异步任务</returns>
        public async Task DisconnectAsync()
        {
            await _connectionSemaphore.WaitAsync();
            try
            {
                // Nothing happens if the cached state already says disconnected, and in that case
                // the timer keeps running.
                if (!_connected)
                {
                    return;
                }

                // The timer stops before Close so the poll cannot see the closed link while
                // _connected is still true and start reconnecting.
                await CleanupConnectionResourcesAsync();
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// 断开PLC连接
        /// </summary>
        public void Disconnect()
        {
            // 如果已连接，停止定时器并关闭连接
            if (_plc.IsConnected)
            {
                // Synchronous version without the semaphore; in either case the cached flag is
                // refreshed from the library afterwards.
                CleanupConnectionResources();
            }
            _connected = _plc.IsConnected;
        }

        /// <summary>
        /// 异步停止定时器并关闭PLC连接
        /// </summary>
        private async Task CleanupConnectionResourcesAsync()
        {
            // 停止定时器
            if (_timer is not null)
            {
                // DisposeAsync completes only when any callback in progress has finished, so no
                // poll is still running when the link closes.
                await _timer.DisposeAsync();
                _timer = null;
            }

            // 关闭PLC连接
            _plc.Close();
            _connected = false;
        }

        /// <summary>
        /// 停止定时器并关闭PLC连接
        /// </summary>
        private void CleanupConnectionResources()
        {
            // 停止定时器
            _timer?.Dispose();
            // Unlike the async version, this does not wait for a running poll callback and leaves
            // _connected for the caller to update.
            _timer = null;

            // 关闭PLC连接
            _plc.Close();
        }

        /// <summary>
        /// 实现IDisposable接口，释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放PLC连接和相关资源的具体实现
        /// </summary>
        /// <param name="disposing">是否正在释放托管资源</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing; the flag is set last, after the timers, semaphore and Plc
            // have been disposed and the link is marked closed.
            if (_disposed) { return; }

            if (disposing)
            {
                _timer?.Dispose();
                _heartbeatTimer?.Dispose();
                _readyTimer?.Dispose();
                _connectionSemaphore.Dispose();
                ((IDisposable)_plc)?.Dispose();
                _connected = false;
            }

            _disposed = true;
        }

        /// <summary>
        /// Value written to the heartbeat bit on the next tick; it flips after each successful
        /// write and read-back.
        /// </summary>
        public bool CurrentHeartbeat { get; private set; }
        private System.Threading.Timer _heartbeatTimer;

        /// <summary>
        /// 开启心跳信号
        /// </summary>
        /// <param name="heartbeatNode">使用的心跳节点</param>
        public void UseHeartbeat(S7PlcNode heartbeatNode, HeartbeatCallback cb = null)
        {
            // Runs every 500 ms, starting at once; while the link is down or the CPU is not
            // running, the callback gets false and nothing is written. A timer from an earlier call
            // is ended first.
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = new System.Threading.Timer((state) =>
            {
                if (!this.IsConnected || !this.IsRunning)
                {
                    cb?.Invoke(false);
                    return;
                }

                try
                {
                    // 设置心跳信号
                    this.UseBlock(heartbeatNode.Db).WriteBool(heartbeatNode.Offset, this.CurrentHeartbeat);

                    // 读取PLC返回的心跳信号
                    var result = this.UseBlock(heartbeatNode.Db).ReadBool(heartbeatNode.Offset);

                    // 检查心跳信号是否一致，然后更新心跳状态
                    this.CurrentHeartbeat = !result;
                    // Tick 1 writes false, reads false back and stores true; tick 2 writes true,
                    // reads true and stores false. The bit alternates, and the callback gets the
                    // value the next tick will write; a value the PLC puts into the bit in between
                    // decides the next one instead.
                    cb?.Invoke(this.CurrentHeartbeat);
                }
                catch (Exception ex)
                {
                    // Any read or write exception reports false to the callback, and the timer
                    // keeps running.
                    Console.WriteLine("执行心跳异常" + ex.Message);
                    cb?.Invoke(false);
                }

            }, null, 0, 500);
        }

        /// <summary>
        /// Gets the next heartbeat value, or false when no heartbeat could be sent on that tick.
        /// </summary>
        public delegate void HeartbeatCallback(bool currentStatus);

        /// <summary>
        /// Level that the ready timer keeps writing; SetReadyStatus(bool) changes it, and the next
        /// tick, within 500 ms, sends it.
        /// </summary>
        public bool CurrentReadyStatus { get; private set; }
        private System.Threading.Timer _readyTimer;

        /// <summary>
        /// 开启Ready信号
        /// </summary>
        /// <param name="readyNode"></param>
        /// <param name="ready"></param>
        public void UseReadyStatus(S7PlcNode readyNode, bool ready = true)
        {
            CurrentReadyStatus = ready;
            // The ready bit is rewritten every 500 ms, so a value changed on the PLC side is
            // restored on the next tick while connected. A timer from an earlier call is ended
            // first.
            _readyTimer?.Dispose();
            _readyTimer = new System.Threading.Timer((state) =>
            {
                try
                {
                    // A tick while disconnected is skipped silently, and writing resumes on its
                    // own once IsConnected is true again.
                    if (!this.IsConnected)
                    {
                        return;
                    }
                    this.UseBlock(readyNode.Db).WriteBool(readyNode.Offset, this.CurrentReadyStatus);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("设置Ready异常" + ex.Message);
                }
            }, null, 0, 500);
        }

        public void SetReadyStatus(bool ready = true)
        {
            // Only changes the stored level; the ready timer performs the write.
            CurrentReadyStatus = ready;
        }

        public void SetReadyStatus(S7PlcNode readyNode)
        {
            // A single immediate write of true, independent of the ready timer, which may
            // overwrite it with CurrentReadyStatus on its next tick.
            if (!_connected)
            {
                return;
            }
            try
            {
                this.UseBlock(readyNode.Db).WriteBool(readyNode.Offset, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("设置就绪状态异常" + ex.Message);
            }
        }

        public bool GetReadyStatus(S7PlcNode readyNode)
        {
            // Returns false both when disconnected and when the read fails, so false alone does
            // not tell these cases apart.
            if (!_connected)
            {
                return false;
            }
            try
            {
                return this.UseBlock(readyNode.Db).ReadBool(readyNode.Offset);
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取就绪状态异常" + ex.Message);
                return false;
            }
        }

        #region 批量读取

        /// <summary>
        /// 从PLC读取一个批量节点内所有定义的条目。
        /// 批量节点的OFFSET和元素大小(由节点TYPE决定)共同定义了需要连续读取的内存范围。
        /// </summary>
        /// <param name="batchNode">
        /// 表示批量读取操作的S7PlcNode实例。
        /// 必须包含Db, Offset, Type属性，并且Items列表不能为空。
        /// 其BitLength属性不用于确定总读取长度，总长度由Items数量和Type决定。
        /// </param>
        /// <returns>
        /// 一个字典，键是Items列表中每个节点的名称 (item.Title)，
        /// 值是从PLC读取并转换后的对应值。
        /// </returns>
        public Dictionary<string, object> ReadBatchNode(S7PlcNode batchNode)
        {
            // 1. Basic null check for the input parameter
            ArgumentNullException.ThrowIfNull(batchNode);

            // Problems found before the read throw directly; failures during the read or the parse
            // are reported through OnErrorHandler and rethrown wrapped.
            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法执行批量读取操作。");
            }

            // 2. Handle empty input list
            if (batchNode.Items == null || !batchNode.Items.Any())
            {
                throw new InvalidOperationException("批量读取操作失败：节点项目列表 (Items) 为空。");
            }

            // 3. Parse the starting offset
            if (!Utils.TryParseOffset(batchNode.Offset, out int startByteOffset, out int bitOffsetForBool))
            {
                throw new ArgumentException("批量读取操作失败：无效的起始地址格式 '" + batchNode.Offset + "'。", nameof(batchNode.Offset));
            }

            // 4. Determine C# type based on the batch node's TIA Type
            Type elementCSharpType = TypeHelper.ConvertTiaTypeToCSharpType(batchNode.Type);
            // The type is resolved once for the whole batch, and every item is parsed as this same
            // type.
            if (elementCSharpType == null)
            {
                throw new ArgumentException("批量读取操作失败：不支持的TIA类型 '" + batchNode.Type + "'。", nameof(batchNode.Type));
            }

            var resultDictionary = new Dictionary<string, object>();
            int numberOfItems = batchNode.Items.Count;
            int totalReadLength;
            int elementSize = 0;

            // 5. Calculate total read length and get element size
            if (elementCSharpType == typeof(bool))
            {
                // Bools are packed eight per byte from the start bit, rounded up: 10 items from
                // bit 0 need (0 + 10 + 7) / 8 = 2 bytes.
                totalReadLength = (bitOffsetForBool + numberOfItems + 7) / 8; // Number of bytes needed for numberOfItems bits
            }
            else
            {
                elementSize = TypeHelper.GetTypeLength(batchNode.Type);
                if (elementSize <= 0)
                {
                    throw new ArgumentException("批量读取操作失败：无法确定类型 '" + batchNode.Type + "' 的大小。", nameof(batchNode.Type));
                }
                // 5 items with an element size of 4 give 20 bytes, and item i starts at byte i *
                // 4.
                totalReadLength = numberOfItems * elementSize;
            }

            if (totalReadLength <= 0 && numberOfItems > 0) // Avoid issues with zero length read if there are items
            {
                throw new ArgumentException($"批量读取警告：类型 '{batchNode.Type}' 计算的读取字节数为0，但有 {numberOfItems} 个项目。", nameof(batchNode.Type));
            }
            else if (totalReadLength == 0 && numberOfItems == 0)
            {
                return resultDictionary;
            }

            try
            {
                // One request covers the whole batch, with no splitting at MAX_READ_CHUNK_SIZE.
                byte[] rawData = _plc.ReadBytes(DataType.DataBlock, batchNode.Db, startByteOffset, totalReadLength);

                // A longer answer is accepted; a shorter one fails the whole batch.
                if (rawData == null || rawData.Length < totalReadLength)
                {
                    throw new Exception($"批量读取操作失败：从PLC读取数据不足。期望 {totalReadLength} 字节，实际得到 {(rawData != null ? rawData.Length : 0)} 字节。DB: {batchNode.Db}, Offset: {startByteOffset}");
                }

                for (int i = 0; i < numberOfItems; i++)
                {
                    string itemName = batchNode.Items[i];
                    object convertedValue = null;
                    int currentValueStartIndexInByteArray = 0; // Index in rawData for the start of the current item's data

                    if (elementCSharpType != typeof(bool))
                    {
                        currentValueStartIndexInByteArray = i * elementSize;
                    }

                    try
                    {
                        if (elementCSharpType == typeof(bool))
                        {
                            // Calculate the actual byte and bit index within the 'rawData' array for the current bool item.
                            int absoluteBitIndex = bitOffsetForBool + i; // Current item's bit index from bit 0 of the first byte.
                            // From bit 0, item 9 lands in byte 9 / 8 = 1 at bit 9 % 8 = 1.
                            int byteIndexInRawData = absoluteBitIndex / 8; // How many bytes deep into 'rawData' this bit's byte is.
                            int bitPositionInByte = absoluteBitIndex % 8;   // The 0-7 position of this bit within 'rawData[byteIndexInRawData]'.

                            if (byteIndexInRawData < rawData.Length)
                            {
                                convertedValue = Utils.GetBit(rawData, byteIndexInRawData, bitPositionInByte);
                            }
                            else
                            {
                                throw new IndexOutOfRangeException($"尝试读取bool值 '{itemName}' 时，计算的字节索引 {byteIndexInRawData} 超出读取的字节数组范围 (长度 {rawData.Length})。");
                            }
                        }
                        else if (elementCSharpType == typeof(byte))
                        {
                            convertedValue = rawData[currentValueStartIndexInByteArray];
                        }
                        else if (elementCSharpType == typeof(sbyte))
                        {
                            convertedValue = (sbyte)rawData[currentValueStartIndexInByteArray];
                        }
                        else if (elementCSharpType == typeof(short))
                        {
                            convertedValue = Utils.GetShort(rawData, currentValueStartIndexInByteArray);
                        }
                        else if (elementCSharpType == typeof(ushort))
                        {
                            // The PLC stores values most significant byte first, so the bytes are
                            // reversed for a little-endian BitConverter: raw 0x01 0x02 reads as
                            // 258.
                            var takeBytes = rawData.Skip(currentValueStartIndexInByteArray).Take(elementSize).Reverse().ToArray();
                            convertedValue = BitConverter.ToUInt16(takeBytes, 0);
                        }
                        else if (elementCSharpType == typeof(int))
                        {
                            convertedValue = Utils.GetInt(rawData, currentValueStartIndexInByteArray);
                        }
                        else if (elementCSharpType == typeof(uint))
                        {
                            var takeBytes = rawData.Skip(currentValueStartIndexInByteArray).Take(elementSize).Reverse().ToArray();
                            convertedValue = BitConverter.ToUInt32(takeBytes, 0);
                        }
                        else if (elementCSharpType == typeof(float))
                        {
                            convertedValue = Utils.GetFloat(rawData, currentValueStartIndexInByteArray);
                        }
                        else if (elementCSharpType == typeof(double))
                        {
                            convertedValue = Utils.GetDouble(rawData, currentValueStartIndexInByteArray);
                        }
                        else
                        {
                            throw new ArgumentException($"批量读取解析：节点 '{itemName}' 的类型 '{batchNode.Type}' (C#: {elementCSharpType.Name}) 的解析逻辑未在此处实现。");
                        }
                        // Add throws on a repeated item title, and that exception fails the whole
                        // batch through the catch below.
                        resultDictionary.Add(itemName, convertedValue);
                    }
                    catch (Exception ex)
                    {
                        // Any parse error stops the remaining items; the wrapped exception is
                        // caught again by the outer handler, reported and wrapped once more.
                        throw new Exception($"批量读取解析时发生错误：节点 '{itemName}' (类型 {batchNode.Type})。详细信息: {ex.Message}", ex);
                    }
                }
            }
            catch (PlcException plcEx)
            {
                // Communication errors are reported and rethrown with the DB, offset and
                // ErrorCode, so the caller never gets a partial dictionary.
                this.OnErrorHandler(plcEx);
                throw new Exception($"批量读取操作与PLC通信失败：DB={batchNode.Db}, Offset={startByteOffset}, Type={batchNode.Type}。错误代码: {plcEx.ErrorCode}", plcEx);
            }
            catch (Exception ex)
            {
                this.OnErrorHandler(ex);
                throw new Exception($"批量读取操作发生未知错误：DB={batchNode.Db}, Offset={startByteOffset}, Type={batchNode.Type}。错误: {ex.Message}", ex);
            }

            return resultDictionary;
        }
        #endregion

        #region 优化批量读取

        /// <summary>
        /// 准备和验证节点列表以供读取。
        /// 解析地址，计算长度，并设置StartAddress/EndAddress。
        /// </summary>
        /// <param name="nodes">原始节点列表。</param>
        /// <param name="errorMessages">用于收集每个节点预处理错误的字典。</param>
        /// <returns>验证和准备好的节点列表。</returns>
        private List<S7PlcNode> PrepareNodesForReading(IEnumerable<S7PlcNode> nodes, out Dictionary<string, string> errorMessages)
        {
            var processedNodes = new List<S7PlcNode>();
            errorMessages = new Dictionary<string, string>();

            if (nodes == null) // 检查传入的IEnumerable本身是否为null
            {
                // A null list is reported and returns an empty list with no error entries.
                this.OnErrorHandler(new ArgumentNullException(nameof(nodes), "输入的节点列表为null。"));
                return processedNodes;
            }

            foreach (var originalNode in nodes)
            {
                if (originalNode == null || string.IsNullOrWhiteSpace(originalNode.Title))
                {
                    // A null node is keyed by its position, counted as processed plus failed nodes
                    // so far; the fourth input becomes "NullNode_AtIndex_3" when the earlier
                    // titles were distinct.
                    string title = originalNode?.Title ?? $"NullNode_AtIndex_{processedNodes.Count + errorMessages.Count}";
                    string error = "输入的节点列表包含null节点或Title为空的节点。";
                    errorMessages[title] = error;
                    this.OnErrorHandler(new ArgumentException(error, nameof(nodes)));
                    continue;
                }

                // Addresses are set on the object Clone returns, so the StartAddress and
                // EndAddress of the caller's node are not changed here.
                var currentNode = (S7PlcNode)originalNode.Clone();

                if (!Utils.TryParseOffset(currentNode.Offset, out int startByteOffset, out int bitOffsetIfBool))
                {
                    errorMessages[currentNode.Title] = $"节点 '{currentNode.Title}' (偏移量 '{currentNode.Offset}') 的地址解析失败。";
                    this.OnErrorHandler(new ArgumentException(errorMessages[currentNode.Title]));
                    continue;
                }

                var tiaType = currentNode.Type;
                var csType = TypeHelper.ConvertTiaTypeToCSharpType(tiaType);
                var length = 0;
                // Char arrays take their byte length from BitLength.
                if (tiaType.Equals("char[]", StringComparison.OrdinalIgnoreCase) || tiaType.Equals("CharArray", StringComparison.OrdinalIgnoreCase))
                {
                    if (currentNode.BitLength <= 0)
                    {
                        errorMessages[currentNode.Title] = $"节点 '{currentNode.Title}' (类型 '{tiaType}') 的 BitLength ({currentNode.BitLength}) 无效，必须为正数。";
                        OnErrorHandler(new ArgumentException(errorMessages[currentNode.Title]));
                        continue;
                    }
                    length = currentNode.BitLength;
                }
                else if (csType == typeof(string))
                {
                    // S7 strings take their capacity plus two header bytes: BitLength 20 gives 22
                    // bytes, while 0 or anything above 254 gives 254 + 2 = 256.
                    int effectiveStringLengthSpec = currentNode.BitLength > 0 && currentNode.BitLength <= 254 ? currentNode.BitLength : 254;
                    length = effectiveStringLengthSpec + 2;
                }
                else if (csType == typeof(bool))
                {
                    // A bool takes one byte of the span; its bit is picked out when the value is
                    // parsed.
                    length = 1;
                }
                else
                {
                    length = TypeHelper.GetTypeLength(tiaType);
                }

                // Checked after the length cases, so a char-array type also needs a known C# type
                // to pass.
                if (csType == null || length <= 0)
                {
                    errorMessages[currentNode.Title] = $"节点 '{currentNode.Title}' (类型 '{tiaType}') 的C#类型未知或计算的长度无效 ({length} 字节)。";
                    this.OnErrorHandler(new ArgumentException(errorMessages[currentNode.Title]));
                    continue;
                }

                currentNode.StartAddress = startByteOffset;
                // EndAddress is inclusive: a node at byte 10 with length 4 covers 10..13.
                currentNode.EndAddress = startByteOffset + length - 1;
                processedNodes.Add(currentNode);
            }
            return processedNodes;
        }

        /// <summary>
        /// 从PLC优化批量读取给定节点列表的值。（同步版本）
        /// 主要优化策略：对于地址和长度高度集中的节点，将它们视为一个逻辑块尝试一次性读取。
        /// 注意：此版本未显式上锁以支持异步调用，调用者应确保线程安全。
        /// </summary>
        /// <param name="nodesToRead">需要读取的节点列表。</param>
        /// <returns>一个字典，键是节点的标题 (Title)，值是读取到的对应值。如果某个节点读取或解析失败，其值可能会是null。</returns>
        public Dictionary<string, object> ReadNodes(List<S7PlcNode> nodesToRead)
        {
            var results = new Dictionary<string, object>();
            // Each input rejected in preparation gets a null entry under its title, so callers can
            // see which inputs were rejected.
            var processedNodes = this.PrepareNodesForReading(nodesToRead, out Dictionary<string, string> preparationErrors);

            foreach (var errEntry in preparationErrors)
            {
                results[errEntry.Key] = null; // Use Key for title
            }


            if (!processedNodes.Any())
            {
                return results;
            }

            // One read per DB, spanning the lowest StartAddress to the highest EndAddress with the
            // gaps included: nodes at 0..3 and 300..303 give a 304-byte read, which ReadRawBytes
            // splits into 200 and 104 bytes.
            var nodesByDb = processedNodes.GroupBy(n => n.Db);

            foreach (var dbGroup in nodesByDb)
            {
                int dbNumber = dbGroup.Key;
                var nodesInCurrentDb = dbGroup.ToList();

                if (!nodesInCurrentDb.Any()) continue;

                int minReadAddress = nodesInCurrentDb.Min(n => n.StartAddress);
                int maxReadAddress = nodesInCurrentDb.Max(n => n.EndAddress);

                S7PlcNode blockReadNode = new S7PlcNode
                {
                    Db = dbNumber,
                    StartAddress = minReadAddress,
                    EndAddress = maxReadAddress,
                    Title = $"OptimizedRead_DB{dbNumber}_From{minReadAddress}_To{maxReadAddress}"
                };

                // ReadRawBytes throws when not connected, and that exception leaves this method;
                // other read failures come back as null.
                byte[] blockData = this.ReadRawBytes(blockReadNode);

                // A failed span sets every node of this DB that has no entry yet to null; the
                // other DBs are still read.
                if (blockData == null)
                {
                    foreach (var n_err in nodesInCurrentDb)
                    {
                        if (!results.ContainsKey(n_err.Title)) results[n_err.Title] = null;
                    }
                    continue;
                }

                foreach (var node in nodesInCurrentDb)
                {
                    // A title already mapped to null comes from a rejected input with the same
                    // title, and that null is kept instead of being overwritten.
                    if (results.ContainsKey(node.Title) && results[node.Title] == null) continue;

                    try
                    {
                        // Positions in blockData are relative to the span start: with the span
                        // starting at 4, a node at 300 is parsed at index 296.
                        int relativeOffset = node.StartAddress - minReadAddress;
                        Type csType = TypeHelper.ConvertTiaTypeToCSharpType(node.Type);
                        object value = null;
                        int relativeEnd = node.EndAddress - minReadAddress;

                        // Guards against a node that reaches past the bytes actually returned.
                        if (relativeOffset < 0 || relativeEnd >= blockData.Length)
                        {
                            throw new IndexOutOfRangeException($"节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}, 请求地址 {node.StartAddress}-{node.EndAddress}) 的计算相对偏移量 [{relativeOffset}..{relativeEnd}] 超出了读取的字节块范围 [0..{blockData.Length - 1}]。");
                        }

                        string tiaType = node.Type;

                        if (tiaType.Equals("char[]", StringComparison.OrdinalIgnoreCase) || tiaType.Equals("CharArray", StringComparison.OrdinalIgnoreCase))
                        {
                            int charLength = node.BitLength;
                            if (charLength <= 0)
                            {
                                throw new ArgumentException($"节点 '{node.Title}' (类型 '{tiaType}') 的 BitLength ({charLength}) 无效，必须为正数才能解析。");
                            }
                            if (relativeOffset + charLength > blockData.Length)
                            {
                                throw new IndexOutOfRangeException($"节点 '{node.Title}' (类型 '{tiaType}') 请求的长度 ({charLength}字节) 从相对偏移 {relativeOffset} 开始，超出了读取的字节块边界 ({blockData.Length}字节)。");
                            }
                            value = Encoding.ASCII.GetString(blockData, relativeOffset, charLength);
                        }
                        else if (csType == typeof(bool))
                        {
                            // The byte comes from the span and the bit from the node's own offset,
                            // so "10.3" reads bit 3 of blockData[10 - minReadAddress].
                            if (Utils.TryParseOffset(node.Offset, out int _, out int bitOffsetInByte))
                            {
                                value = Utils.GetBit(blockData, relativeOffset, bitOffsetInByte);
                            }
                            else
                            {
                                throw new ArgumentException($"无法为bool节点 '{node.Title}' 解析位偏移量: {node.Offset}");
                            }
                        }
                        else if (csType == typeof(string))
                        {
                            // Parsed from the S7 string header at this position; BitLength plays
                            // no part here.
                            value = Utils.ParseS7String(blockData, relativeOffset);
                        }
                        else if (csType == typeof(byte)) value = blockData[relativeOffset];
                        else if (csType == typeof(sbyte)) value = (sbyte)blockData[relativeOffset];
                        else if (csType == typeof(short)) value = Utils.GetShort(blockData, relativeOffset);
                        else if (csType == typeof(ushort))
                        {
                            // Reversed on little-endian hosts because the PLC sends the most
                            // significant byte first; on big-endian hosts the bytes are used as
                            // they are.
                            if (BitConverter.IsLittleEndian)
                            {
                                var takeBytes = blockData.Skip(relativeOffset).Take(2).Reverse().ToArray();
                                value = BitConverter.ToUInt16(takeBytes, 0);
                            }
                            else
                            {
                                value = BitConverter.ToUInt16(blockData, relativeOffset);
                            }
                        }
                        else if (csType == typeof(int)) value = Utils.GetInt(blockData, relativeOffset);
                        else if (csType == typeof(uint))
                        {
                            if (BitConverter.IsLittleEndian)
                            {
                                var takeBytes = blockData.Skip(relativeOffset).Take(4).Reverse().ToArray();
                                value = BitConverter.ToUInt32(takeBytes, 0);
                            }
                            else
                            {
                                value = BitConverter.ToUInt32(blockData, relativeOffset);
                            }
                        }
                        else if (csType == typeof(float)) value = Utils.GetFloat(blockData, relativeOffset);
                        else if (csType == typeof(double)) value = Utils.GetDouble(blockData, relativeOffset);
                        else
                        {
                            throw new NotSupportedException($"节点 '{node.Title}' 的类型 '{node.Type}' (C#: {csType?.Name}) 在ReadNodes中不被支持解析。");
                        }
                        // A later node with the same title overwrites an earlier value.
                        results[node.Title] = value;
                    }
                    catch (Exception ex)
                    {
                        // One node's parse failure sets only that node to null, and the rest of
                        // the span is still parsed.
                        results[node.Title] = null;
                        this.OnErrorHandler(new Exception($"解析节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}) 的值时发生错误: {ex.Message}", ex));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Same flow as ReadNodes, except that each DB span is read with ReadRawBytesAsync, whose
        /// chunks run concurrently; the DB groups themselves are still read one after another.
        /// </summary>
        public async Task<Dictionary<string, object>> ReadNodesAsync(List<S7PlcNode> nodesToRead)
        {
            var results = new Dictionary<string, object>();
            var processedNodes = this.PrepareNodesForReading(nodesToRead, out Dictionary<string, string> preparationErrors);

            foreach (var errEntry in preparationErrors)
            {
                results[errEntry.Key] = null; // Use Key for title
            }

            if (!processedNodes.Any())
            {
                return results;
            }

            var nodesByDb = processedNodes.GroupBy(n => n.Db);

            foreach (var dbGroup in nodesByDb)
            {
                int dbNumber = dbGroup.Key;
                var nodesInCurrentDb = dbGroup.ToList();

                if (!nodesInCurrentDb.Any()) continue;

                int minReadAddress = nodesInCurrentDb.Min(n => n.StartAddress);
                int maxReadAddress = nodesInCurrentDb.Max(n => n.EndAddress);

                // 创建一个代表需要从PLC读取的优化块的S7PlcNode实例
                // 这个虚拟节点不需要有真实的类型或值，它只用于指定读取范围
                S7PlcNode blockReadNode = new S7PlcNode
                {
                    Db = dbNumber,
                    StartAddress = minReadAddress, // 读取块的起始PLC绝对地址
                    EndAddress = maxReadAddress,   // 读取块的结束PLC绝对地址
                    Title = $"OptimizedReadAsync_DB{dbNumber}_From{minReadAddress}_To{maxReadAddress}"
                };

                // Awaited before parsing starts, so a span is either complete or null before any
                // node of that DB is parsed.
                byte[] blockData = await this.ReadRawBytesAsync(blockReadNode);

                if (blockData == null)
                {
                    foreach (var n_err in nodesInCurrentDb)
                    {
                        if (!results.ContainsKey(n_err.Title)) results[n_err.Title] = null;
                    }
                    continue;
                }

                foreach (var node in nodesInCurrentDb)
                {
                    // As in ReadNodes, a null left by a rejected input with the same title is
                    // kept.
                    if (results.ContainsKey(node.Title) && results[node.Title] == null) continue;

                    try
                    {
                        int relativeOffset = node.StartAddress - minReadAddress;
                        Type csType = TypeHelper.ConvertTiaTypeToCSharpType(node.Type);
                        object value = null;
                        int relativeEnd = node.EndAddress - minReadAddress;

                        if (relativeOffset < 0 || relativeEnd >= blockData.Length)
                        {
                            throw new IndexOutOfRangeException($"节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}, 请求地址 {node.StartAddress}-{node.EndAddress}) 的计算相对偏移量 [{relativeOffset}..{relativeEnd}] 超出了读取的字节块范围 [0..{blockData.Length - 1}]。");
                        }

                        // CharArray 的长度从 node.BitLength 读取
                        string tiaType = node.Type;

                        if (tiaType.Equals("char[]", StringComparison.OrdinalIgnoreCase) || tiaType.Equals("CharArray", StringComparison.OrdinalIgnoreCase))
                        {
                            int charLength = node.BitLength;
                            if (charLength <= 0)
                            {
                                throw new ArgumentException($"异步解析节点 '{node.Title}' (类型 '{tiaType}') 的 BitLength ({charLength}) 无效，必须为正数才能解析。");
                            }
                            if (relativeOffset + charLength > blockData.Length)
                            {
                                throw new IndexOutOfRangeException($"异步解析节点 '{node.Title}' (类型 '{tiaType}') 请求的长度 ({charLength}字节) 从相对偏移 {relativeOffset} 开始，超出了读取的字节块边界 ({blockData.Length}字节)。");
                            }
                            value = Encoding.ASCII.GetString(blockData, relativeOffset, charLength);
                        }
                        else if (csType == typeof(bool))
                        {
                            if (Utils.TryParseOffset(node.Offset, out int _, out int bitOffsetInByte))
                            {
                                value = Utils.GetBit(blockData, relativeOffset, bitOffsetInByte);
                            }
                            else
                            {
                                throw new ArgumentException($"无法为bool节点 '{node.Title}' 解析位偏移量: {node.Offset}");
                            }
                        }
                        else if (csType == typeof(string)) // S7 String 类型 (TIA定义的 String[max,actual])
                        {
                            value = Utils.ParseS7String(blockData, relativeOffset);
                        }
                        // 其他简单类型
                        else if (csType == typeof(byte)) value = blockData[relativeOffset];
                        else if (csType == typeof(sbyte)) value = (sbyte)blockData[relativeOffset];
                        else if (csType == typeof(short)) value = Utils.GetShort(blockData, relativeOffset);
                        else if (csType == typeof(ushort))
                        {
                            if (BitConverter.IsLittleEndian)
                            {
                                var takeBytes = blockData.Skip(relativeOffset).Take(2).Reverse().ToArray();
                                value = BitConverter.ToUInt16(takeBytes, 0);
                            }
                            else
                            {
                                value = BitConverter.ToUInt16(blockData, relativeOffset);
                            }
                        }
                        else if (csType == typeof(int)) value = Utils.GetInt(blockData, relativeOffset);
                        else if (csType == typeof(uint))
                        {
                            if (BitConverter.IsLittleEndian)
                            {
                                var takeBytes = blockData.Skip(relativeOffset).Take(4).Reverse().ToArray();
                                value = BitConverter.ToUInt32(takeBytes, 0);
                            }
                            else
                            {
                                value = BitConverter.ToUInt32(blockData, relativeOffset);
                            }
                        }
                        else if (csType == typeof(float)) value = Utils.GetFloat(blockData, relativeOffset);
                        else if (csType == typeof(double)) value = Utils.GetDouble(blockData, relativeOffset);
                        else
                        {
                            throw new NotSupportedException($"节点 '{node.Title}' 的类型 '{node.Type}' (C#: {csType?.Name}) 在ReadNodesAsync中不被支持解析。");
                        }
                        results[node.Title] = value;
                    }
                    catch (Exception ex)
                    {
                        results[node.Title] = null;
                        this.OnErrorHandler(new Exception($"异步解析节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}) 的值时发生错误: {ex.Message}", ex));
                    }
                }
            }
            return results;
        }

        #endregion

        #region 批量写入
        /// <summary>
        /// 将指定的字节数组批量写入PLC的指定数据块中的连续地址。
        /// </summary>
        /// <param name="dbNumber">数据块编号。</param>
        /// <param name="startAddress">写入的起始地址（相对于数据块）。</param>
        /// <param name="data">要写入的字节数据。</param>
        /// <returns>如果写入操作成功，则返回true；否则返回false。</returns>
        public bool WriteRawBytes(int dbNumber, int startAddress, byte[] data)
        {
            // Null data and a missing connection throw; every other problem is reported and
            // returns false.
            ArgumentNullException.ThrowIfNull(data, nameof(data));

            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法写入原始字节。");
            }
            // DB numbers start at 1, so 0 and negative numbers are refused before any request is
            // sent.
            if (dbNumber <= 0)
            {
                OnErrorHandler(new ArgumentOutOfRangeException(nameof(dbNumber), "DB块编号必须为正数。"));
                return false;
            }
            if (startAddress < 0)
            {
                OnErrorHandler(new ArgumentOutOfRangeException(nameof(startAddress), "起始地址不能为负数。"));
                return false;
            }
            if (data.Length == 0)
            {
                OnErrorHandler(new ArgumentException("要写入的数据不能为空数组。", nameof(data)));
                return false;
            }

            // No splitting happens here, so a 201-byte array is refused as a whole.
            if (data.Length > MAX_READ_CHUNK_SIZE)
            {
                OnErrorHandler(new ArgumentOutOfRangeException(nameof(data), $"写入的字节长度 ({data.Length}) 超出单次操作允许的最大范围 ({MAX_READ_CHUNK_SIZE})。WriteRawBytes 不支持自动分片。"));
                return false;
            }

            try
            {
                // The bytes are written exactly as given, so they must already be in the PLC's
                // byte order.
                _plc.WriteBytes(DataType.DataBlock, dbNumber, startAddress, data);
                return true;
            }
            catch (PlcException plcEx)
            {
                OnErrorHandler(new Exception($"向DB{dbNumber}地址{startAddress}写入{data.Length}字节时发生PLC通信错误，错误代码: {plcEx.ErrorCode}。详细: {plcEx.Message}", plcEx));
                return false;
            }
            catch (Exception ex)
            {
                OnErrorHandler(new Exception($"向DB{dbNumber}地址{startAddress}写入{data.Length}字节时发生未知错误。详细: {ex.Message}", ex));
                return false;
            }
        }

        /// <summary>
        /// 辅助方法：将单个S7PlcNode的值转换为其在PLC内存中的字节表示。
        /// </summary>
        private (byte[] dataBytes, int absoluteByteOffset, int bitOffsetForBool, Exception error) _PrepareNodeDataForWrite(S7PlcNode node, object valueOverride)
        {
            // An explicit value takes precedence; node.Value is used only when the override is
            // null.
            var valueToUse = valueOverride ?? node.Value;
            // Null is allowed only for strings, which become an empty string below; every other
            // type gets an ArgumentNullException returned in the tuple, not thrown.
            if (valueToUse == null && !node.Type.Equals("string", StringComparison.OrdinalIgnoreCase))
            {
                return (null, 0, 0, node.Type.Equals("bool", StringComparison.OrdinalIgnoreCase) ? new ArgumentNullException(nameof(valueToUse), $"布尔节点 '{node.Title}' 的写入值不能为空。") : new ArgumentNullException(nameof(valueToUse), $"节点 '{node.Title}' 的写入值为空。"));
            }

            // The offset gives the byte and, for bools, the bit.
            if (!Utils.TryParseOffset(node.Offset, out int absByteOffset, out int bitOffsetIfBool))
            {
                return (null, 0, 0, new ArgumentException($"节点 '{node.Title}' 的偏移量 '{node.Offset}' 无效。"));
            }

            try
            {
                // ToLowerInvariant makes the match case-insensitive, so "Real" and "REAL" are the
                // same; 8-byte floats are named "lreal" here, and names without a case get
                // NotSupportedException.
                switch (node.Type.ToLowerInvariant())
                {
                    case "bool":
                        if (valueToUse == null) return (null, absByteOffset, bitOffsetIfBool, new ArgumentNullException(nameof(valueToUse), $"布尔节点 '{node.Title}' 的写入值不能为空。"));
                        // A bool becomes one byte, 0 or 1, together with its bit offset, which
                        // marks it for a bit write in the batch writer.
                        return ([Convert.ToByte(Convert.ToBoolean(valueToUse))], absByteOffset, bitOffsetIfBool, null);
                    case "byte":
                        return ([Convert.ToByte(valueToUse)], absByteOffset, 0, null);
                    case "sint":
                        return ([(byte)Convert.ToSByte(valueToUse)], absByteOffset, 0, null);
                    case "int":
                        // Multi-byte values are reversed on little-endian hosts into the PLC's
                        // order: Int 300 gives 0x2C 0x01 from GetBytes and 0x01 0x2C after the
                        // reverse.
                        byte[] intBytes = BitConverter.GetBytes(Convert.ToInt16(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(intBytes);
                        return (intBytes, absByteOffset, 0, null);
                    case "uint":
                        byte[] uintBytes = BitConverter.GetBytes(Convert.ToUInt16(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(uintBytes);
                        return (uintBytes, absByteOffset, 0, null);
                    case "dint":
                        byte[] dintBytes = BitConverter.GetBytes(Convert.ToInt32(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(dintBytes);
                        return (dintBytes, absByteOffset, 0, null);
                    case "udint":
                        byte[] udintBytes = BitConverter.GetBytes(Convert.ToUInt32(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(udintBytes);
                        return (udintBytes, absByteOffset, 0, null);
                    case "real":
                        byte[] realBytes = BitConverter.GetBytes(Convert.ToSingle(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(realBytes);
                        return (realBytes, absByteOffset, 0, null);
                    case "lreal":
                        byte[] lrealBytes = BitConverter.GetBytes(Convert.ToDouble(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(lrealBytes);
                        return (lrealBytes, absByteOffset, 0, null);
                    case "string":
                        string strVal = valueToUse?.ToString() ?? "";
                        // Capacity follows the same rule as PrepareNodesForReading: BitLength if
                        // it is within 1..254, otherwise 254.
                        int s7StringMaxCapacity = (node.BitLength > 0 && node.BitLength <= 254) ? node.BitLength : 254;
                        return (Utils.ConvertToS7StringByteArray(strVal, s7StringMaxCapacity), absByteOffset, 0, null);
                    case "char[]":
                    case "chararray":
                        if (node.BitLength <= 0) return (null, 0, 0, new ArgumentException($"节点 '{node.Title}' (类型 {node.Type}) 的 BitLength 必须为正。"));
                        string charValStr = valueToUse?.ToString() ?? "";
                        // Exactly BitLength bytes are produced: with BitLength 4, "ABCDEF" becomes
                        // "ABCD" and "AB" gets two zero bytes appended; Encoding.ASCII turns
                        // non-ASCII characters into '?'.
                        string padded = charValStr;
                        if (padded.Length > node.BitLength) padded = padded.Substring(0, node.BitLength);
                        else if (padded.Length < node.BitLength) padded = padded.PadRight(node.BitLength, '\0');
                        return (Encoding.ASCII.GetBytes(padded), absByteOffset, 0, null);
                    default:
                        return (null, 0, 0, new NotSupportedException($"节点 '{node.Title}' 的类型 '{node.Type}' 不支持直接转换为字节数组进行批量写入。"));
                }
            }
            catch (Exception ex)
            {
                // Conversion failures, such as Convert.ToInt16 overflowing on 40000, come back as
                // InvalidCastException with the original as the inner exception.
                return (null, 0, 0, new InvalidCastException($"转换节点 '{node.Title}' 的值 '{valueToUse}' (目标类型 '{node.Type}') 失败: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// 内部通用方法，用于同步或异步批量写入节点数据。
        /// </summary>
        private async Task<int> _ProcessWriteRequestsInternalAsync(IEnumerable<KeyValuePair<S7PlcNode, object>> nodesToProcess, bool isAsync)
        {
            // Empty input returns 0 before the connection check, so writing nothing never throws.
            if (nodesToProcess == null || !nodesToProcess.Any()) return 0;
            if (!IsConnected) throw new InvalidOperationException("PLC未连接，无法执行写入操作。");

            var operationsToPerform = new List<WriteOperationItem>();
            var preparationFailures = new List<(S7PlcNode node, object attemptedValue, Exception error)>();

            foreach (var entry in nodesToProcess)
            {
                // Null keys are skipped without any event or error.
                if (entry.Key == null) continue;
                var (dataBytes, absOffset, bitOffset, prepErr) = _PrepareNodeDataForWrite(entry.Key, entry.Value);
                var op = new WriteOperationItem(entry.Key, entry.Value ?? entry.Key.Value, dataBytes, absOffset, bitOffset, prepErr);
                operationsToPerform.Add(op);
                // A node whose value cannot be converted is reported, gets its WriteFailed event,
                // and is left out of everything that follows.
                if (prepErr != null)
                {
                    OnErrorHandler(prepErr);
                    entry.Key.RaiseWriteFailed(entry.Value, prepErr);
                    preparationFailures.Add((entry.Key, entry.Value, prepErr));
                }
            }

            var validOps = operationsToPerform.Where(o => o.PreparationError == null).ToList();
            if (!validOps.Any()) return 0;

            int successCount = 0;
            void AddSuccesses(int count) => Interlocked.Add(ref successCount, count);
            // Each DB is handled separately: first its bool writes, then its byte writes packed
            // into blocks.
            var opsByDb = validOps.GroupBy(o => o.Node.Db);

            foreach (var dbGroup in opsByDb)
            {
                int currentDb = dbGroup.Key;
                // Bools are never packed, because writing a whole byte would also overwrite the
                // other bits of that byte.
                var boolOps = dbGroup.Where(o => o.IsBool).ToList();
                // 确保只对非布尔且有效的操作进行字节级打包
                var byteOps = dbGroup.Where(o => !o.IsBool && o.PreparedBytes != null && o.PreparedBytes.Length > 0).OrderBy(o => o.AbsoluteByteOffset).ToList();

                var unawaitedTasksInDb = new List<Task>();

                foreach (var boolItem in boolOps)
                {
                    var writeBoolAction = () =>
                    {
                        try
                        {
                            // WriteBit sets a single bit; successes are counted with Interlocked
                            // because in async mode these actions run on several threads.
                            _plc.WriteBit(DataType.DataBlock, currentDb, boolItem.AbsoluteByteOffset, boolItem.BitOffset, Convert.ToBoolean(boolItem.ValueToAttempt));
                            boolItem.Node.RaiseWriteSucceeded(boolItem.ValueToAttempt);
                            Interlocked.Increment(ref successCount);
                        }
                        catch (Exception ex)
                        {
                            var pex = new Exception($"写入布尔节点 '{boolItem.Node.Title}' (DB{currentDb}, Offset {boolItem.Node.Offset}) 失败: {ex.Message}", ex);
                            OnErrorHandler(pex);
                            boolItem.Node.RaiseWriteFailed(boolItem.ValueToAttempt, pex);
                        }
                    };
                    // Async mode starts one task per bool and awaits them all below before any
                    // byte block is written; sync mode writes them in order right here.
                    if (isAsync) unawaitedTasksInDb.Add(Task.Run(writeBoolAction));
                    else writeBoolAction();
                }

                if (isAsync && unawaitedTasksInDb.Any()) await Task.WhenAll(unawaitedTasksInDb);
                unawaitedTasksInDb.Clear();

                var currentPackedOpsInfo = new List<WriteOperationItem>();
                var currentPackedData = new MemoryStream();

                for (int i = 0; i < byteOps.Count; i++)
                {
                    var currentOp = byteOps[i];

                    // An op joins the current block only if it starts exactly where the last one
                    // ended and the block stays within MAX_READ_CHUNK_SIZE. An Int at 10 (2 bytes)
                    // and a DInt at 12 (4 bytes) become one 6-byte write at 10, while a Real at 20
                    // starts a new block.
                    if (!currentPackedOpsInfo.Any())
                    {
                        currentPackedOpsInfo.Add(currentOp);
                        currentPackedData.Write(currentOp.PreparedBytes, 0, currentOp.PreparedBytes.Length);
                    }
                    else
                    {
                        var lastOpInBlock = currentPackedOpsInfo.Last();
                        // Two ops at the same offset never count as contiguous, so each one is
                        // written as its own block, in sorted order.
                        if (currentOp.AbsoluteByteOffset == (lastOpInBlock.AbsoluteByteOffset + lastOpInBlock.DataLengthInBytes))
                        {
                            // The size limit applies only when appending, so a single op longer
                            // than 200 bytes, such as a 256-byte string, is still written as one
                            // block.
                            if (currentPackedData.Length + currentOp.DataLengthInBytes <= MAX_READ_CHUNK_SIZE)
                            {
                                currentPackedOpsInfo.Add(currentOp);
                                currentPackedData.Write(currentOp.PreparedBytes, 0, currentOp.PreparedBytes.Length);
                            }
                            else
                            {
                                // ToArray copies the buffer, so the block handed over keeps its
                                // bytes after the stream is cleared for the next block.
                                ProcessBlock(currentDb, currentPackedOpsInfo, currentPackedData.ToArray(), isAsync, unawaitedTasksInDb, AddSuccesses);
                                currentPackedOpsInfo.Clear(); currentPackedData.SetLength(0);
                                currentPackedOpsInfo.Add(currentOp);
                                currentPackedData.Write(currentOp.PreparedBytes, 0, currentOp.PreparedBytes.Length);
                            }
                        }
                        else // Not contiguous
                        {
                            ProcessBlock(currentDb, currentPackedOpsInfo, currentPackedData.ToArray(), isAsync, unawaitedTasksInDb, AddSuccesses);
                            currentPackedOpsInfo.Clear(); currentPackedData.SetLength(0);
                            currentPackedOpsInfo.Add(currentOp);
                            currentPackedData.Write(currentOp.PreparedBytes, 0, currentOp.PreparedBytes.Length);
                        }
                    }
                }
                // The last open block is written after the loop ends.
                if (currentPackedOpsInfo.Any()) // Process any remaining block
                    ProcessBlock(currentDb, currentPackedOpsInfo, currentPackedData.ToArray(), isAsync, unawaitedTasksInDb, AddSuccesses);

                currentPackedData.Dispose();
                // In async mode every block write of this DB finishes before the next DB starts.
                if (isAsync && unawaitedTasksInDb.Any()) await Task.WhenAll(unawaitedTasksInDb);
            }
            return successCount;
        }

        /// <summary>
        /// 内部辅助方法，用于同步或异步写入一个逻辑块。
        /// </summary>
        private void ProcessBlock(int db, List<WriteOperationItem> blockOperations, byte[] dataToWrite, bool isAsync, List<Task> tasks, Action<int> addSuccesses)
        {
            // An empty block writes nothing.
            if (!blockOperations.Any() || dataToWrite.Length == 0) return; // Ensure there is something to write

            // The block starts at the first op's offset; the ops were sorted and packed without
            // gaps, so each op's bytes line up with its address.
            int blockStartAddress = blockOperations.First().AbsoluteByteOffset;
            // A copy, since the caller clears and reuses its list while an async write may still
            // run.
            blockOperations = blockOperations.ToList();

            Action writeActionInBlock = () =>
            {
                try
                {
                    // One WriteBytes call covers the whole block, so all its nodes succeed or fail
                    // together and each gets the same event.
                    _plc.WriteBytes(DataType.DataBlock, db, blockStartAddress, dataToWrite);
                    for (int i = 0; i < blockOperations.Count; i++)
                    {
                        blockOperations[i].Node.RaiseWriteSucceeded(blockOperations[i].ValueToAttempt);
                    }
                    // Counted inside the write, so in async mode the count arrives when the task
                    // ends.
                    addSuccesses(blockOperations.Count);
                }
                catch (Exception ex)
                {
                    var writeEx = new Exception($"写入数据块 (DB{db}, 起始地址 {blockStartAddress}, 长度 {dataToWrite.Length}) 失败: {ex.Message}", ex);
                    OnErrorHandler(writeEx);
                    for (int i = 0; i < blockOperations.Count; i++)
                    {
                        blockOperations[i].Node.RaiseWriteFailed(blockOperations[i].ValueToAttempt, writeEx);
                    }
                }
            };

            if (isAsync) tasks.Add(Task.Run(writeActionInBlock));
            else writeActionInBlock();
        }

        /// <summary>
        /// 用于描述单个节点写入操作的辅助类。
        /// </summary>
        private class WriteOperationItem
        {
            public S7PlcNode Node { get; }
            public object ValueToAttempt { get; }
            public byte[] PreparedBytes { get; }
            public int AbsoluteByteOffset { get; }
            public int BitOffset { get; }
            public int DataLengthInBytes { get; }
            public Exception PreparationError { get; }
            /// <summary>
            /// Whether an op is a bool depends only on the Type string, matching the "bool" case of
            /// _PrepareNodeDataForWrite.
            /// </summary>
            public bool IsBool => Node.Type.Equals("bool", StringComparison.OrdinalIgnoreCase);

            public WriteOperationItem(S7PlcNode node, object valueToAttempt, byte[] preparedBytes, int absoluteByteOffset, int bitOffset, Exception prepError)
            {
                Node = node; ValueToAttempt = valueToAttempt; PreparedBytes = preparedBytes;
                AbsoluteByteOffset = absoluteByteOffset; BitOffset = bitOffset; PreparationError = prepError;
                // Zero when preparation produced no bytes.
                DataLengthInBytes = preparedBytes?.Length ?? 0;
            }
        }

        /// <summary>
        /// 根据PLC数据块的地址顺序批量将内存中的值（由S7PlcNode对象确定）写入到PLC上。
        /// S7PlcNode对象的Value属性包含要写入的值。
        /// 同步版本。
        /// </summary>
        /// <param name="nodesToWrite">要写入的节点列表。</param>
        /// <returns>成功写入的（最终状态良好的）节点数量。</returns>
        public int WriteNodes(List<S7PlcNode> nodesToWrite)
        {
            // Each node is paired with its own Value; a null list becomes an empty one and returns
            // 0.
            List<KeyValuePair<S7PlcNode, object>> operationList = nodesToWrite?.Select(n => new KeyValuePair<S7PlcNode, object>(n, n?.Value)).ToList() ?? new List<KeyValuePair<S7PlcNode, object>>();
            // With isAsync false none of the awaits inside are reached, so the task is already
            // complete and GetResult just returns the count.
            return this._ProcessWriteRequestsInternalAsync(operationList, false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 将指定的值写入到对应的S7PlcNode上。
        /// 同步版本。
        /// </summary>
        /// <param name="nodesAndValuesToWrite">键是要写入的S7PlcNode实例，值是要写入的值（为null时使用节点的Value属性）。</param>
        /// <returns>成功写入的（最终状态良好的）节点数量。</returns>
        public int WriteNodes(Dictionary<S7PlcNode, object> nodesAndValuesToWrite)
        {
            // A null dictionary returns 0; a non-null value replaces the node's Value for this
            // write.
            return this._ProcessWriteRequestsInternalAsync(nodesAndValuesToWrite, false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// (异步版本) 根据PLC数据块的地址顺序批量将内存中的值（由S7PlcNode对象确定）写入到PLC上。
        /// S7PlcNode对象的Value属性包含要写入的值。
        /// </summary>
        /// <param name="nodesToWrite">要写入的节点列表。</param>
        /// <returns>成功写入的（最终状态良好的）节点数量。</returns>
        public async Task<int> WriteNodesAsync(List<S7PlcNode> nodesToWrite)
        {
            var operationList = nodesToWrite?.Select(n => new KeyValuePair<S7PlcNode, object>(n, n?.Value)).ToList() ?? new List<KeyValuePair<S7PlcNode, object>>();
            // In async mode the bool writes and the block writes of one DB run as concurrent tasks
            // on the shared _plc.
            return await this._ProcessWriteRequestsInternalAsync(operationList, true);
        }

        /// <summary>
        /// (异步版本) 将指定的值写入到对应的S7PlcNode上。
        /// </summary>
        /// <param name="nodesAndValuesToWrite">键是要写入的S7PlcNode实例，值是要写入的值（为null时使用节点的Value属性）。</param>
        /// <returns>成功写入的（最终状态良好的）节点数量。</returns>
        public async Task<int> WriteNodesAsync(Dictionary<S7PlcNode, object> nodesAndValuesToWrite)
        {
            // Same packing as the synchronous Dictionary overload, with the writes of each DB run
            // as tasks.
            return await this._ProcessWriteRequestsInternalAsync(nodesAndValuesToWrite, true);
        }
        #endregion
    }
}

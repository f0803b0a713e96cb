/*
 * Wraps an S7.Net Plc object with connection monitoring and typed reads and writes on data blocks.
 * Connect or ConnectAsync starts a 100 ms polling timer that compares the library's IsConnected
 * with the cached _connected flag, raises the connection, running, stopped and status events when
 * they differ, and, when auto-reconnect is on, runs up to ten reconnection attempts. Reads either
 * go through per-DB S7PlcDb objects cached in _dbs, or fetch raw byte ranges in chunks of at most
 * 200 bytes and decode values from them; ReadNodes groups nodes by DB so each DB is fetched as one
 * span. Multi-node writes turn each value into big-endian bytes, write bools bit by bit and merge
 * adjacent non-bool items into blocks of at most 200 bytes. Separate 500 ms timers drive an
 * optional heartbeat toggle and a ready flag, and Dispose releases all timers, the semaphore and
 * the Plc object.
 */
using System.Collections.Concurrent;
using Connection.S7.Exceptions;
using Connection.S7.Interfaces;
using S7.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolleRa.Config;

namespace Connection.S7
{
    /// <summary>
    /// 西门子PLC通信类，提供S7协议的PLC通信功能
    /// </summary>
    public class S7Plc : DeviceEvents, IDisposable
    {
        // S7.Net库中的PLC对象
        private readonly Plc _plc;
        /// <summary>
        /// Label returned by Name; the constructor builds it from the IP when no name is given.
        /// </summary>
        private readonly string _name;
        /// <summary>
        /// Polling timer created by InitTimer and replaced on every Connect or ConnectAsync; the
        /// cleanup methods and Dispose release it.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// Timer created by UseHeartbeat; Disconnect does not stop it, so its callback checks
        /// IsConnected on each tick.
        /// </summary>
        private Timer? _heartbeatTimer;
        /// <summary>
        /// Timer created by UseReadyStatus; like the heartbeat timer, it keeps ticking after a
        /// disconnect and skips work while IsConnected is false.
        /// </summary>
        private Timer? _readyTimer;
        /// <summary>
        /// One S7PlcDb per DB number, created on first use by DB and then reused by every read,
        /// write and watch on that number.
        /// </summary>
        private readonly ConcurrentDictionary<int, S7PlcDb> _dbs = new();
        /// <summary>
        /// Serializes ConnectAsync and DisconnectAsync; the synchronous Connect and Disconnect do
        /// not take it.
        /// </summary>
        private readonly SemaphoreSlim _connectionSemaphore = new(1, 1);
        /// <summary>
        /// Cached connection state, written by HandleConnectionStateChangeAsync, the async cleanup
        /// and Disconnect; volatile so the polling thread and calling threads see the latest write.
        /// </summary>
        private volatile bool _connected;
        // 心跳回调委托
        public delegate void HeartbeatCallback(bool currentStatus);
        /// <summary>
        /// Set once by Dispose; the polling callback returns at once when it is set, so a tick that
        /// fires during disposal does nothing.
        /// </summary>
        private bool _disposed;
        //缓存的绑定的节点集合
        private ConcurrentDictionary<S7PlcNode,WatchModel> _watchModelsCache = new();
        //单次最大读取的字节数
        private const int MAX_READ_CHUNK_SIZE = 200;
        // 重连参数
        /// <summary>
        /// 重连延迟时间
        /// </summary>
        private TimeSpan _reconnectionDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Last status byte read from the PLC, starting at 0; CheckPlcStatusAsync stores a new
        /// value only when it differs from this one.
        /// </summary>
        private byte _status = 0;
        /// <summary>
        /// 是否开启断线重连
        /// </summary>
        private bool _autoReconnect = false;
        /// <summary>
        /// 当前重连尝试次数
        /// </summary>
        private int _reconnectionAttempts = 0;
        /// <summary>
        /// 最大重连尝试次数
        /// </summary>
        private const int MAX_RECONNECTION_ATTEMPTS = 10;
        /// <summary>
        /// 获取指示PLC是否运行的属性
        /// </summary>
        /// <returns>如果PLC运行返回true，否则返回false</returns>
        public bool IsRunning
        {
            // True only while connected and while the stored status byte equals 1 or 8; every
            // other byte, including the initial 0, counts as not running.
            get => _connected && (_status == 1 || _status == 8);
        }
        /// <summary>
        /// 获取指示PLC是否已连接的属性
        /// </summary>
        /// <returns>如果已连接返回true，否则返回false</returns>
        public bool IsConnected => _connected;
        /// <summary>
        /// 获取PLC名称
        /// </summary>
        public string Name => _name;
        /// <summary>
        /// 构造函数，初始化S7Plc实例
        /// </summary>
        /// <param name="cpuType">PLC的CPU类型</param>
        /// <param name="ip">PLC的IP地址</param>
        /// <param name="rack">机架号，默认为0</param>
        /// <param name="slot">插槽号，默认为1</param>
        public S7Plc(CpuType cpuType, string ip, short rack = 0, short slot = 1,string name = null
            )
        {
            // Only builds the S7.Net object; no connection is opened until Connect or
            // ConnectAsync.
            this._plc = new Plc(cpuType, ip, rack, slot);
            // With no name, the label is "S7PLC_" followed by the IP string.
            this._name = name ?? $"S7PLC_{ip}";
        }
        /// <summary>
        /// 配置PLC断线重连功能
        /// </summary>
        /// <param name="enable">是否开启断线重连，默认为true</param>
        /// <param name="reconnectionDelay">重连延迟时间小于等于1秒等同不延时</param>
        public void UseAutoReconnection(bool enable = true, TimeSpan? reconnectionDelay = null)
        {
            // The flag is read when a disconnect is detected and before each reconnection attempt,
            // so switching it off stops a running reconnect loop before its next attempt.
            _autoReconnect = enable;
            // A null delay keeps the current value, which starts at one second.
            if (reconnectionDelay.HasValue)
            {
                _reconnectionDelay = reconnectionDelay.Value;
            }
        }
        /// <summary>
        /// 初始化定时器，用于定期检查PLC状态
        /// </summary>
        private void InitTimer()
        {
            // Disposing the old timer first keeps a reconnect or a second Connect from leaving an
            // extra poller running.
            _timer?.Dispose(); // 安全清理旧定时器
            // The async lambda becomes a void timer callback that the Timer does not await, so a
            // tick lasting longer than 100 ms, such as one waiting on a reconnect, overlaps with
            // later ticks.
            _timer = new Timer(async _ =>
            {
                await CheckConnectionStatusAsync();
            }, null, 0, 100); // 首次立即执行，每100ms检查一次
        }
        /// <summary>
        /// Runs on every polling tick: it reconciles the cached flag with the library's flag and,
        /// when connected, refreshes the status byte.
        /// </summary>
        private async Task CheckConnectionStatusAsync()
        {

            // After Dispose the Plc object may already be released, so a late tick stops here.
            if (_disposed) return;

            try
            {
                // The library's own flag is read once and reused below, so the state handler and
                // the status check act on the same value within a tick.
                var isConnected = _plc.IsConnected;
                await HandleConnectionStateChangeAsync(isConnected);

                // The status byte is read only while the library reports a connection.
                if (isConnected)
                {
                    await CheckPlcStatusAsync();
                }
            }
            catch (Exception ex)
            {
                // Exceptions that escape the state handler or the status check, for example one
                // thrown by an event handler, land here instead of escaping the timer callback.
                OnErrorHandler(ex);
                // A tick that failed while the cached flag is false also starts reconnection, not
                // only a detected drop.
                if (_autoReconnect && !_connected)
                {
                    await TryReconnectAsync();
                }
            }
        }

        /// <summary>
        /// Acts only on transitions, so the Connected and Disconnected events fire once per change
        /// and not on every 100 ms tick.
        /// </summary>
        private async Task HandleConnectionStateChangeAsync(bool isConnected)
        {
            if (isConnected == _connected) return;

            // The flag is updated before the events are raised, so handlers that read IsConnected
            // already see the new state.
            _connected = isConnected;
            if (isConnected)
            {
                OnConnectedHandler(EventArgs.Empty);
                // A reported connection is the only place the attempt counter returns to 0, which
                // lets a later drop get a fresh set of ten attempts.
                _reconnectionAttempts = 0; // 连接成功重置重连计数
            }
            else
            {
                OnDisconnectedHandler(EventArgs.Empty);
                if (_autoReconnect)
                {
                    // Awaited inside the tick that saw the drop; since the timer keeps firing,
                    // later ticks run beside this loop.
                    await TryReconnectAsync();
                }
            }
        }

        private async Task CheckPlcStatusAsync()
        {
            try
            {
                // Any failure of the status read is reported here and goes no further, so it never
                // starts reconnection by itself.
                var status = await _plc.ReadStatusAsync();
                // An unchanged status returns early, so the running, stopped and status events
                // fire only on a change of the byte.
                if (status == _status) return;

                // Every change of the status byte is stored and raises the status events.
                _status = status;
                // Runs after _status holds the new byte, since IsRunning reads that field.
                UpdatePlcStatus();
            }
            catch (Exception ex)
            {
                OnErrorHandler(ex);
            }
        }
        private void UpdatePlcStatus()
        {

            // Exactly one of Running or Stopped fires for each status change; for example a change
            // from 8 to 1 raises Running again, because both values count as running.
            if (IsRunning)
            {
                OnRunningHandler(EventArgs.Empty);
            }
            else
            {
                OnStopedHandler(EventArgs.Empty);
            }

            // Status 15 closes the connection here; the next tick then sees the library
            // disconnected, raises Disconnected and, with auto-reconnect on, starts reconnecting.
            if (_status == 15)
            {
                _plc.Close();
            }

            // Raised last, after Running or Stopped and any close, with the raw status byte.
            OnStatusChangedHandler(_status);
        }
        /// <summary>
        /// 尝试重连PLC
        /// </summary>
        private async Task TryReconnectAsync()
        {
            // Runs while disconnected, auto-reconnect is on and fewer than ten attempts were used;
            // once ten attempts have failed, later calls skip the loop entirely, because only a
            // reported connection resets the counter.
            while (!_connected && _autoReconnect && _reconnectionAttempts < MAX_RECONNECTION_ATTEMPTS)
            {
                // Kept here, since a successful connect sets _reconnectionAttempts back to 0.
                var attempt = ++_reconnectionAttempts;

                try
                {
                    // The library connection is closed before each attempt so OpenAsync starts
                    // from a closed socket.
                    _plc.Close(); // 确保先关闭
                    // With _connected false, ConnectAsync restarts the polling timer and opens
                    // with its default 3 second limit; failures come back as TimeoutException or a
                    // wrapping Exception and are caught below.
                    await ConnectAsync();

                    // A successful open sets _connected through HandleConnectionStateChangeAsync
                    // and also resets _reconnectionAttempts, so the loop leaves at once without
                    // waiting.
                    if (_connected)
                    {
                        Console.WriteLine($"重连成功，尝试次数：{attempt}");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    OnErrorHandler(ex);
                    // The counter field is read here, so the message shows the number of the
                    // attempt that just failed.
                    Console.WriteLine($"第{_reconnectionAttempts}次重连失败：{ex.Message}");
                }

                // The delay follows every attempt that did not end connected, whether it threw or
                // simply left the flag false.
                await Task.Delay(_reconnectionDelay);
            }
        }
        /// <summary>
        /// 获取指定数据块实例
        /// </summary>
        /// <param name="id">数据块编号</param>
        /// <returns>数据块实例</returns>
        public S7PlcDb DB(int id)
        {
            // GetOrAdd hands every caller the same S7PlcDb for a number, so watches registered on
            // it stay attached to that one instance.
            return _dbs.GetOrAdd(id, dbId => new S7PlcDb(this, dbId));
        }
        /// <summary>
        /// Splits an address such as "DBX10.3" into byte 10 and bit 3, and "12" into byte 12 and
        /// bit 0; a null, empty or blank string fails with both outputs left at 0.
        /// </summary>
        private bool TryParseOffset(string offsetString, out int byteOffset, out int bitOffset)
        {
            byteOffset = 0;
            bitOffset = 0;

            if (string.IsNullOrWhiteSpace(offsetString))
            {
                return false;
            }

            string numericPartString = offsetString;

            // 优先处理 "DBX" 前缀
            if (numericPartString.Length > 3 && numericPartString.Substring(0, 3).Equals("DBX", StringComparison.OrdinalIgnoreCase) && char.IsDigit(numericPartString[3]))
            {
                numericPartString = numericPartString.Substring(3);
            }

            // Only the first two dot-separated parts are used, so "1.2.3" yields byte 1 and bit 2.
            string[] parts = numericPartString.Split('.');

            if (!int.TryParse(parts[0], out byteOffset))
            {
                return false; // 点号前部分必须是有效的数字
            }

            if (parts.Length > 1)
            {
                // A bit part outside 0 to 7, as in "4.8", rejects the whole address.
                if (!int.TryParse(parts[1], out bitOffset) || bitOffset < 0 || bitOffset > 7)
                {
                    return false; // 点号后部分必须是0-7之间的有效数字
                }
            }
            // 如果没有位偏移量，则 bitOffset 保持为 0

            return true;
        }

        /// <summary>
        /// 检查当前节点是否与前一个节点在内存中连续。
        /// </summary>
        /// <param name="previousNode">前一个节点。</param>
        /// <param name="currentNode">当前节点。</param>
        /// <param name="prevByteOffset">前一个节点的字节偏移量。</param>
        /// <param name="prevBitOffset">前一个节点的位偏移量 (如果不适用则为0)。</param>
        /// <returns>如果节点连续则为true，否则为false。</returns>
        private bool IsNodeContiguous(S7PlcNode previousNode, S7PlcNode currentNode, int prevByteOffset, int prevBitOffset)
        {
            // Grouping needs both nodes; a null on either side ends the group.
            if (previousNode == null || currentNode == null) return false;
            // Nodes in different DBs or of different type names never merge, since the batch read
            // below decodes every member with one type.
            if (previousNode.Db != currentNode.Db || previousNode.Type != currentNode.Type) return false; // 类型必须一致才能合并读取

            int currentByteOffset, currentBitOffset;
            if (!TryParseOffset(currentNode.Offset, out currentByteOffset, out currentBitOffset))
            {
                return false; // 无法解析当前节点的偏移量，则不连续
            }

            // The bool test accepts the names "Bool" and "System.Boolean" directly and otherwise
            // asks TypeHelper whether the type maps to bool.
            if (previousNode.Type.Equals("Bool", StringComparison.OrdinalIgnoreCase) ||
                previousNode.Type.Equals("System.Boolean", StringComparison.OrdinalIgnoreCase) ||
                TypeHelper.ConvertTiaTypeToCSharpType(previousNode.Type) == typeof(bool))
            {
                // Bits are compared as absolute bit numbers; for example 10.7 is bit 87 and 11.0
                // is bit 88, so the two are contiguous across the byte boundary.
                int prevTotalBit = prevByteOffset * 8 + prevBitOffset;
                int currentTotalBit = currentByteOffset * 8 + currentBitOffset;
                return prevTotalBit + 1 == currentTotalBit;
            }
            else
            {
                // For other types the next node must start exactly where the previous one ends; a
                // type whose length TypeHelper cannot give ends the group.
                int prevTypeLength = TypeHelper.GetTypeLength(previousNode.Type);
                if (prevTypeLength <= 0) return false;

                // A non-bool address with a bit part, such as "4.2", can never join or extend a
                // group.
                if (prevBitOffset != 0) return false; // 前一个节点如果不是Bool，便应该是字节对齐的
                if (currentBitOffset != 0) return false; // 当前节点如果不是Bool，也应该是字节对齐的

                // Example: an Int at byte 2 with a length of 2 bytes is contiguous with a node at
                // byte 4 and with no other byte.
                return prevByteOffset + prevTypeLength == currentByteOffset;
            }
        }
        /// <summary>
        /// 根据提供的PlcStruct定义从PLC读取整个结构体的数据，并将其解析为一个字典。
        /// </summary>
        /// <param name="plcStruct">描述要读取的结构体的PlcStruct对象。</param>
        /// <returns>一个字典，键是结构体节点的名称(Title)，值是读取到的解析后的数据。
        /// 如果读取或解析某个节点失败，该节点的值在字典中为null。</returns>
        /// <exception cref="ArgumentNullException">如果plcStruct为null。</exception>
        /// <exception cref="InvalidOperationException">如果PLC未连接。</exception>
        public Dictionary<string, object> ReadStruct(S7PlcNodeStruct plcStruct)
        {
            // A null struct throws, and reading needs a live connection; both checks come before
            // any empty-struct result.
            ArgumentNullException.ThrowIfNull(plcStruct);
            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法执行结构体读取操作。");
            }

            var results = new Dictionary<string, object>();
            // A missing node list or a count of 0 yields an empty dictionary without contacting
            // the PLC.
            if (plcStruct.Nodes == null || plcStruct.Count == 0)
            {
                return results; // 返回空字典
            }

            // 将节点转换为列表以便安全地遍历，因为可能会根据合并情况跳过节点
            List<S7PlcNode> nodes = plcStruct.Nodes.ToList();

            // The index is advanced manually after a merged read, so every node is read either
            // alone or as part of exactly one group.
            for (int i = 0; i < nodes.Count; i++)
            {
                S7PlcNode currentNode = nodes[i];
                // Null or invalid nodes get no entry at all, unlike nodes with a bad offset, which
                // get a null value.
                if (currentNode == null || !currentNode.Validate())
                {
                    continue; // 跳过无效节点
                }

                int currentNodeStartByte, currentNodeStartBit;
                // The address is parsed before grouping so an unparsable first node is recorded as
                // null and never starts a group.
                if (!TryParseOffset(currentNode.Offset, out currentNodeStartByte, out currentNodeStartBit))
                {
                    results[currentNode.Title] = null; // 地址格式错误
                    continue;
                }

                // --- 尝试批量合并 ---
                var nodesForMergedRead = new List<S7PlcNode> { currentNode };
                // Scans forward from the node after the current one and adds nodes while each
                // continues directly from the last one added.
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    S7PlcNode nextPotentialNode = nodes[j];
                    // An invalid node ends the group; the outer loop reaches it later and skips
                    // it.
                    if (nextPotentialNode == null || !nextPotentialNode.Validate()) break;

                    S7PlcNode lastNodeInGroup = nodesForMergedRead.Last();
                    int lastNodeByteOffset, lastNodeBitOffset;
                    if (!TryParseOffset(lastNodeInGroup.Offset, out lastNodeByteOffset, out lastNodeBitOffset))
                    {
                        break; // 解析失败
                    }

                    // Each candidate is compared with the last member, so a chain such as bools
                    // 0.0, 0.1 and 0.2 grows one bit at a time.
                    if (IsNodeContiguous(lastNodeInGroup, nextPotentialNode, lastNodeByteOffset, lastNodeBitOffset))
                    {
                        nodesForMergedRead.Add(nextPotentialNode);
                    }
                    else
                    {
                        break;
                    }
                }

                List<S7PlcNode> mergedNodes = nodesForMergedRead;

                // A group of one is read through its S7PlcDb instead, because the batch path only
                // pays off for several nodes.
                if (mergedNodes.Count > 1) // 如果成功合并了多个节点
                {
                    // The batch node carries the first member's address and type and the members'
                    // titles in address order, which is the order ReadBatchNode assigns positions
                    // in.
                    var optimizedBatchNode = new S7PlcNode
                    {
                        Db = currentNode.Db,
                        // ReadBatchNode 会自己解析这个原始的起始偏移量。
                        Offset = currentNode.Offset, // currentNode 是合并块中的第一个节点，其Offset即为块的起始Offset
                        Type = currentNode.Type,     // 批量中所有节点的类型必须相同
                        Items = mergedNodes.Select(n => n.Title).ToList()
                    };
                    try
                    {
                        // ReadBatchNode returns values keyed by the titles in Items, so each
                        // member lands under its own Title here.
                        var batchResults = ReadBatchNode(optimizedBatchNode);
                        foreach (var entry in batchResults)
                        {
                            results[entry.Key] = entry.Value;
                        }
                    }
                    catch (Exception) // 捕获批量读取的异常
                    {
                        // 如果批量读取失败，将批量内所有节点标记为读取失败(null)
                        foreach (var node in mergedNodes) results[node.Title] = null;
                    }
                    // With three merged nodes the index moves ahead by two, and the loop increment
                    // moves it past the last member.
                    i += (mergedNodes.Count - 1); // 跳过已经被批量读取的节点
                }
                else // 如果当前节点无法合并 (只有它自己)
                {
                    try
                    {
                        // The single-node path passes offset, BitLength and type to the DB object,
                        // which does the decoding.
                        var value = UseBlock(currentNode.Db).ReadValue(
currentNode.Offset
                            , currentNode.BitLength
                            , currentNode.Type);
                        results[currentNode.Title] = value;
                    }
                    catch (Exception) // 捕获单个节点读取的异常
                    {
                        // A failed single read only nulls its own title; the loop goes on with the
                        // next node.
                        results[currentNode.Title] = null;
                    }
                }
            }

            // Titles act as keys, so two nodes with the same Title leave only the later result.
            return results;
        }
        /// <summary>
        /// 内部核心方法：从PLC读取一块连续的原始字节数据。
        /// </summary>
        /// <param name="db">数据块编号。</param>
        /// <param name="startAddress">起始地址 (字节)。</param>
        /// <param name="size">请求读取的总字节数。</param>
        /// <param name="operationDescription">操作描述前缀，用于更详细的错误日志。</param>
        /// <returns>读取到的原始字节数组，如果失败则返回null。</returns>
        private byte[] _ReadSingleChunkRawBytesInternal(int db, int startAddress, int size, string operationDescription)
        {
            // A size of 0 or below is reported and returns null without touching the PLC.
            if (size <= 0)
            {
                OnErrorHandler(new ArgumentException($"请求读取的字节大小 ({size}) 无效。操作: {operationDescription}"));
                return null;
            }
            try
            {
                // One library call per chunk; callers keep size within MAX_READ_CHUNK_SIZE.
                byte[] readBytes = _plc.ReadBytes(DataType.DataBlock, db, startAddress, size);

                // A short or missing result counts as failure, so callers never see a partial
                // chunk.
                if (readBytes == null || readBytes.Length != size)
                {
                    string reason = readBytes == null ? "PLC返回null字节数组" : $"期望读取 {size} 字节，但实际得到 {readBytes.Length} 字节";
                    OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})失败: {reason}。操作: {operationDescription}"));
                    return null;
                }
                return readBytes;
            }
            catch (PlcException pe)
            {
                // S7.Net's PlcException carries an ErrorCode, which is copied into the message;
                // the original exception is kept as the inner exception.
                OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})时发生PLC通信错误，错误代码: {pe.ErrorCode}。操作: {operationDescription}。详细: {pe.Message}", pe));
                return null;
            }
            catch (Exception ex)
            {
                // Every failure path reports through OnErrorHandler and returns null rather than
                // throwing, so callers test only for null.
                OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})时发生未知错误。操作: {operationDescription}。详细: {ex.Message}", ex));
                return null;
            }
        }

        /// <summary>
        /// 根据节点定义的起始和结束地址读取原始的字节数据。
        /// 如果请求的字节长度超过单次读取的最大限制，此方法将自动分块进行串行读取。
        /// 假设：节点 'node' 已经完成了其字节级别的 StartAddress 和 EndAddress 的计算。
        /// </summary>
        /// <param name="node">包含数据块号、字节级别的起始和结束地址的节点对象。</param>
        /// <param name="autoSplit">是否启用自动分块读取。如果为true，则在需要时进行串行分块。</param>
        /// <returns>读取到的原始字节数组，如果失败则返回null。</returns>
        /// <exception cref="ArgumentNullException">如果node为null。</exception>
        /// <exception cref="InvalidOperationException">如果PLC未连接。</exception>
        public byte[] ReadRawBytes(S7PlcNode node, bool autoSplit = true)
        {
            // A null node and a missing connection throw; every other problem is reported and
            // answered with null.
            ArgumentNullException.ThrowIfNull(node);

            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法读取原始字节。");
            }

            // Both addresses must already be set by the caller, as PrepareNodesForReading does for
            // node lists.
            if (node.StartAddress < 0 || node.EndAddress < 0 || node.EndAddress < node.StartAddress)
            {
                OnErrorHandler(new ArgumentException($"节点 '{node.Title}' 的 StartAddress ({node.StartAddress}) 或 EndAddress ({node.EndAddress}) 无效。StartAddress 必须小于或等于 EndAddress，且两者都不能为负数。"));
                return null;
            }

            // The range is inclusive: StartAddress 10 and EndAddress 13 give 4 bytes.
            int totalLengthToRead = node.EndAddress - node.StartAddress + 1;
            if (totalLengthToRead <= 0)
            {
                OnErrorHandler(new ArgumentException($"节点 '{node.Title}' 计算得到的请求字节长度 ({totalLengthToRead}) 无效。"));
                return null; // 防御性检查
            }

            // The description is prefixed to every chunk's error text, so a failure names both the
            // node and the chunk.
            string baseOperationDesc = $"节点 '{node.Title}' (DB{node.Db}, {node.StartAddress}-{node.EndAddress}, 总计{totalLengthToRead}字节)";

            // 如果不自动分块，或者数据量在单次读取范围内，直接读取
            if (!autoSplit || totalLengthToRead <= MAX_READ_CHUNK_SIZE)
            {
                // 如果 autoSplit 为 false 但长度过长，则报错
                if (!autoSplit && totalLengthToRead > MAX_READ_CHUNK_SIZE)
                {
                    OnErrorHandler(new ArgumentException($"请求字节长度 ({totalLengthToRead}) 超出单次读取最大范围 ({MAX_READ_CHUNK_SIZE})，且 autoSplit 设置为 false。操作: {baseOperationDesc}"));
                    return null;
                }
                // A range of 200 bytes or fewer, or any range with autoSplit off and within the
                // limit, takes a single read.
                return _ReadSingleChunkRawBytesInternal(node.Db, node.StartAddress, totalLengthToRead, baseOperationDesc);
            }

            // 需要分块读取
            var allReadBytes = new List<byte>(totalLengthToRead);
            // Chunks are read in address order and appended, so the result keeps the PLC's byte
            // order.
            int currentAddressOffset = node.StartAddress; // 从节点定义的起始字节地址开始
            int bytesStillToRead = totalLengthToRead;
            int chunkNum = 0;

            // Example: StartAddress 0 and EndAddress 449 give 450 bytes, read as 200 bytes at 0,
            // 200 at 200 and 50 at 400.
            while (bytesStillToRead > 0)
            {
                int chunkSize = Math.Min(bytesStillToRead, MAX_READ_CHUNK_SIZE);
                string chunkOperationDesc = $"{baseOperationDesc}, 分块 {chunkNum}, 地址 {currentAddressOffset}, 大小 {chunkSize}";

                byte[] chunkBytes = _ReadSingleChunkRawBytesInternal(node.Db, currentAddressOffset, chunkSize, chunkOperationDesc);
                // One failed chunk discards every chunk already read and returns null.
                if (chunkBytes == null)
                {
                    // 错误已由 _ReadSingleChunkRawBytesInternal 通过 OnErrorHandler 处理
                    return null; // 如果分块失败，则整个操作失败
                }

                allReadBytes.AddRange(chunkBytes);
                currentAddressOffset += chunkSize;
                bytesStillToRead -= chunkSize;
                chunkNum++;
            }

            // The result length equals EndAddress minus StartAddress plus 1.
            return allReadBytes.ToArray();
        }
        /// <summary>
        /// 异步方法：根据节点定义的起始和结束地址读取原始的字节数据。
        /// 如果请求的字节长度超过单次读取的最大限制，此方法将自动分块并并发读取。
        /// 假设：节点 'node' 已经完成了其字节级别的 StartAddress 和 EndAddress 的计算。
        /// </summary>
        /// <param name="node">包含数据块号、字节级别的起始和结束地址的节点对象。</param>
        /// <param name="autoSplit">是否启用自动分块读取。如果为true，则在需要时进行并发分块。</param>
        /// <returns>读取到的原始字节数组，如果失败则返回null。</returns>
        /// <exception cref="ArgumentNullException">如果node为null。</exception>
        /// <exception cref="InvalidOperationException">如果PLC未连接。</exception>
        public async Task<byte[]> ReadRawBytesAsync(S7PlcNode node, bool autoSplit = true)
        {
            // Same checks and null-on-failure rule as ReadRawBytes; only the way chunks are
            // scheduled differs.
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

            // Inclusive range, as in the synchronous version.
            int totalLengthToRead = node.EndAddress - node.StartAddress + 1;
            if (totalLengthToRead <= 0)
            {
                OnErrorHandler(new ArgumentException($"节点 '{node.Title}' 计算得到的请求字节长度 ({totalLengthToRead}) 无效。"));
                return null; // 防御性检查
            }

            string baseOperationDesc = $"异步读取节点 '{node.Title}' (DB{node.Db}, {node.StartAddress}-{node.EndAddress}, 总计{totalLengthToRead}字节)";

            // The blocking library read runs on a thread-pool thread so the caller's thread is not
            // held.
            if (!autoSplit || totalLengthToRead <= MAX_READ_CHUNK_SIZE)
            {
                if (!autoSplit && totalLengthToRead > MAX_READ_CHUNK_SIZE) // autoSplit是false但长度过长
                {
                    OnErrorHandler(new ArgumentException($"请求字节长度 ({totalLengthToRead}) 超出单次读取最大范围 ({MAX_READ_CHUNK_SIZE})，且 autoSplit 设置为 false。操作: {baseOperationDesc}"));
                    return null;
                }
                // 使用 Task.Run 将同步阻塞调用 _ReadSingleChunkRawBytesInternal 放到线程池线程执行
                return await Task.Run(() =>
                    _ReadSingleChunkRawBytesInternal(node.Db, node.StartAddress, totalLengthToRead, baseOperationDesc));
            }

            // --- 需要分块并行读取 ---
            var individualReadTasks = new List<Task<ChunkReadResult>>();
            // Chunk boundaries are cut the same way as in ReadRawBytes, so 450 bytes again give
            // chunks of 200, 200 and 50.
            int currentChunkStartAddress = node.StartAddress;
            int remainingBytesInNode = totalLengthToRead;
            int chunkIndex = 0; // Each parallel task will know its own index for ordering

            while (remainingBytesInNode > 0)
            {
                int actualChunkSize = Math.Min(remainingBytesInNode, MAX_READ_CHUNK_SIZE);

                // Copies made inside the loop so each task keeps its own address, size and index
                // instead of the loop variables' later values.
                int captureAddress = currentChunkStartAddress;
                int captureDb = node.Db;
                int captureIndex = chunkIndex;
                int captureExpectedSize = actualChunkSize;
                string chunkOpDesc = $"{baseOperationDesc}, 并发分块 {captureIndex}, 地址 {captureAddress}, 大小 {captureExpectedSize}";

                // Each task starts at once, so all chunks are requested concurrently on the thread
                // pool against the same Plc object.
                individualReadTasks.Add(Task.Run(() => {
                    byte[] data = _ReadSingleChunkRawBytesInternal(captureDb, captureAddress, captureExpectedSize, chunkOpDesc);
                    return new ChunkReadResult
                    {
                        Index = captureIndex,
                        Data = data, // data is null if _ReadSingleChunkRawBytesInternal failed
                        ExpectedSize = captureExpectedSize,
                        OperationDescription = chunkOpDesc
                    };
                }));

                currentChunkStartAddress += actualChunkSize;
                remainingBytesInNode -= actualChunkSize;
                chunkIndex++;
            }

            try
            {
                // All chunk tasks are awaited before any bytes are put together, so a failure is
                // seen only after every chunk has finished.
                ChunkReadResult[] results = await Task.WhenAll(individualReadTasks);

                var allReadBytes = new List<byte>(totalLengthToRead);
                bool hasFailure = false;

                // Process results in their original chunk order
                foreach (var chunkResult in results.OrderBy(r => r.Index))
                {
                    // A null chunk means the read already reported its error, so nothing more is
                    // reported here.
                    if (chunkResult.Data == null) // _ReadSingleChunkRawBytesInternal returned null (failure)
                    {
                        // Error was already reported by _ReadSingleChunkRawBytesInternal
                        hasFailure = true;
                        break;
                    }
                    // The chunk reader already returns null on a length mismatch, so this check
                    // adds no new failure case on that path.
                    if (chunkResult.Data.Length != chunkResult.ExpectedSize)
                    {
                        // Sanity check on the chunk size.
                        OnErrorHandler(new Exception($"异步并发读取分块 {chunkResult.OperationDescription} 数据校验失败: 期望 {chunkResult.ExpectedSize} 字节，得到 {chunkResult.Data.Length}。"));
                        hasFailure = true;
                        break;
                    }
                    allReadBytes.AddRange(chunkResult.Data);
                }

                // Any failed chunk turns the whole read into null, as in the synchronous version.
                if (hasFailure)
                {
                    return null;
                }

                return allReadBytes.ToArray();
            }
            catch (Exception ex) // Catches exceptions from Task.WhenAll if a sub-task Faulted
            {
                // Reached only when a task itself faults; the chunk reader catches its own
                // exceptions and returns null.
                OnErrorHandler(new Exception($"等待异步并发读取任务完成时发生聚合错误: {ex.Message}。操作: {baseOperationDesc}", ex));
                return null;
            }
        }
        /// <summary>
        /// 内部辅助类，用于存储并发读取块的结果及其顺序信息。
        /// </summary>
        private class ChunkReadResult
        {
            /// <summary>
            /// 当前块的原始索引，用于在组合结果时保持正确顺序。
            /// </summary>
            public int Index { get; set; }
            /// <summary>
            /// 从此块成功读取的字节数据。
            /// </summary>
            public byte[] Data { get; set; }
            /// <summary>
            /// 此块期望读取的字节数。
            /// </summary>
            public int ExpectedSize { get; set; }
            /// <summary>
            /// 读取此块时发生的错误。
            /// </summary>
            public Exception Error { get; set; }
            /// <summary>
            /// 此读取块的操作描述。
            /// </summary>
            public string OperationDescription { get; set; }
        }
        /// <summary>
        /// 获取当前底层的 S7Net.Plc 实例。
        /// </summary>
        /// <returns>S7Net.Plc 实例。</returns>
        public Plc GetPlc()
        {
            // The same library instance this class polls; opening or closing it directly is only
            // noticed by the next polling tick.
            return _plc;
        }
        /// <summary>
        /// 获取指定数据块实例（方法一，直接返回DB）
        /// </summary>
        /// <param name="db">数据块编号</param>
        /// <returns>数据块实例</returns>
        public S7PlcDb UseBlock(int db)
        {
            // Same cached S7PlcDb as DB returns.
            return DB(db);
        }
        /// <summary>
        /// 读取指定节点的值，需注意数据长度与数据类型
        /// </summary>
        /// <typeparam name="T">读取时的类型，注意节点长度的设定</typeparam>
        /// <param name="node">指定节点</param>
        /// <returns></returns>
        public T ReadNode<T>(S7PlcNode node)
        {
            // The cast from object must match the runtime type of the returned value; for a boxed
            // value type it must match exactly, so reading a 16-bit value as int throws
            // InvalidCastException.
            ArgumentNullException.ThrowIfNull(node);
            return (T)UseBlock(node.Db).ReadValue(node.Offset, node.BitLength, node.Type);
        }
        /// <summary>
        /// 写入数据到指定节点，直接使用节点中的Value属性值
        /// </summary>
        /// <param name="node">要写入的节点，节点中应包含Value属性</param>
        /// <returns>写入操作是否成功</returns>
        public bool WriteNode(S7PlcNode node)
        {
            // These three checks sit outside the try, so a null node, no connection or a null
            // Value throw to the caller instead of returning false.
            ArgumentNullException.ThrowIfNull(node);

            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法写入数据");
            }

            // A null Value is rejected for every type, string included.
            if (node.Value == null)
            {
                throw new InvalidOperationException($"节点 {node.Title} 的值为空，无法写入");
            }

            try
            {
                // Writes go through the DB object; unlike the batch writer below, nothing here is
                // merged.
                var db = UseBlock(node.Db);
                // Type names are compared in lower case; string, bool and datetime return the DB
                // object's own result, while the other cases return true once the call completes
                // without an exception.
                switch (node.Type.ToLower())
                {
                    case "real":
                        db.WriteFloat(node.Offset, Convert.ToSingle(node.Value));
                        break;
                    case "string":
                        return db.WriteString(node.Offset, node.Value.ToString(), node.BitLength);
                    case "bool":
                        return db.WriteBool(node.Offset, Convert.ToBoolean(node.Value));
                    case "int":
                        db.WriteShort(node.Offset, Convert.ToInt16(node.Value));
                        break;
                    case "uint":
                        db.WriteUInt(node.Offset, Convert.ToUInt16(node.Value));
                        break;
                    case "dint":
                        db.WriteDInt(node.Offset, Convert.ToInt32(node.Value));
                        break;
                    case "udint":
                        db.WriteUDInt(node.Offset, Convert.ToUInt32(node.Value));
                        break;
                    case "double":
                        db.WriteDouble(node.Offset, Convert.ToDouble(node.Value));
                        break;
                    case "datetime":
                        return db.WriteDateTime(node.Offset, Convert.ToDateTime(node.Value));
                    default:
                        // An unknown type throws inside the try, so it is reported and ends as
                        // false rather than reaching the caller.
                        throw new ArgumentException($"不支持的数据类型: {node.Type}");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Every failure inside the try is both reported and written to the console before
                // false is returned.
                OnErrorHandler(ex);
                Console.WriteLine($"写入节点 {node.Title} 失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 写入指定值到节点，同时更新节点的Value属性
        /// </summary>
        /// <param name="node">要写入的节点</param>
        /// <param name="value">要写入的值</param>
        /// <returns>写入操作是否成功</returns>
        public bool WriteNode(S7PlcNode node, object value)
        {
            if (node == null)
                return false;

            // The value is stored on the node first, so the node holds the new value even when the
            // write then fails.
            node.Value = value;
            return WriteNode(node);
        }

        /// <summary>
        /// 异步写入数据到指定节点，直接使用节点中的Value属性值
        /// </summary>
        /// <param name="node">要写入的节点，节点中应包含Value属性</param>
        /// <returns>写入操作是否成功的任务</returns>
        public async Task<bool> WriteNodeAsync(S7PlcNode node)
        {
            // Runs the blocking write on the thread pool; exceptions that WriteNode throws come
            // out of the awaited task.
            return await Task.Run(() => WriteNode(node));
        }

        /// <summary>
        /// 异步写入指定值到节点，同时更新节点的Value属性
        /// </summary>
        /// <param name="node">要写入的节点</param>
        /// <param name="value">要写入的值</param>
        /// <returns>写入操作是否成功的任务</returns>
        public async Task<bool> WriteNodeAsync(S7PlcNode node, object value)
        {
            return await Task.Run(() => WriteNode(node, value));
        }

        /// <summary>
        /// 写入多个节点的值
        /// </summary>
        /// <param name="nodes">要写入的节点集合</param>
        /// <returns>成功写入的节点数量</returns>
        public int WriteNodes(IEnumerable<S7PlcNode> nodes)
        {
            // Each node is written on its own in enumeration order; a List argument binds to the
            // List overload below instead, which merges writes.
            if (nodes == null)
                return 0;

            int successCount = 0;
            // Exceptions from WriteNode's checks, such as a lost connection or a null Value, leave
            // the loop and discard the count so far.
            foreach (var node in nodes)
            {
                if (WriteNode(node))
                    successCount++;
            }
            return successCount;
        }

        /// <summary>
        /// 异步写入多个节点的值
        /// </summary>
        /// <param name="nodes">要写入的节点集合</param>
        /// <returns>成功写入的节点数量任务</returns>
        public async Task<int> WriteNodesAsync(IEnumerable<S7PlcNode> nodes)
        {
            // Same thread-pool wrapping as WriteNodeAsync; a List argument binds to the batching
            // List overload instead.
            return await Task.Run(() => WriteNodes(nodes));
        }
        /// <summary>
        /// 绑定PLC节点，每100ms读取一次PLC对应Db数据块的变化值，会触发回调（推荐！）
        /// </summary>
        /// <param name="node">绑定的PLC节点</param>
        /// <param name="cb">回调函数，当PLC节点接收到变化后触发</param>
        public void Watch(S7PlcNode node, WatchModel.WatchCallbackDelegate<object> cb)
        {
            // The model copies the node's fields at this moment, so later edits to the node do not
            // change what is watched.
            ArgumentNullException.ThrowIfNull(node);
            ArgumentNullException.ThrowIfNull(cb);

            // 创建 WatchModel 实例
            var watchModel = new WatchModel
            {
                Offset = node.Offset,
                Db = node.Db,
                Title = node.Title,
                BitLength = node.BitLength,
                Type = node.Type,
                Callback = cb
            };

            // A node already in the cache keeps its first model, while the new model is still
            // registered on the DB below.
            _watchModelsCache.TryAdd(node, watchModel);

            // 在对应数据块上注册监视
            UseBlock(node.Db).Watch(watchModel);
        }

        /// <summary>
        /// 取消绑定节点
        /// </summary>
        /// <param name="node">要取消绑定的节点</param>
        public void UnWatch(S7PlcNode node)
        {
            // A node that was never watched is ignored without error.
            if (_watchModelsCache.TryGetValue(node, out var watchModel))
            {
                UseBlock(node.Db).UnWatch(watchModel);
                // The model is removed from the DB before it leaves the cache.
                _watchModelsCache.TryRemove(node, out _);
            }
        }

        public void Connect()
        {
            // The poller starts before Open, so it is running even if Open throws; Open's
            // exceptions go straight to the caller.
            InitTimer();
            // No timeout or semaphore here; ConnectAsync is the bounded, serialized variant.
            _plc.Open();
            // The flag is taken from the library's own state, not assumed from a successful Open,
            // through the poll's handler, which raises Connected and resets the attempt counter.
            HandleConnectionStateChangeAsync(_plc.IsConnected).GetAwaiter().GetResult();
        }
        /// <summary>
        /// 异步连接到PLC，带有超时控制
        /// </summary>
        /// <param name="timeoutSeconds">连接超时时间（秒）</param>
        /// <exception cref="TimeoutException">连接超时异常</exception>
        /// <exception cref="Exception">连接失败异常</exception>
        public async Task ConnectAsync(int timeoutSeconds = 3)
        {
            // Only one ConnectAsync or DisconnectAsync runs at a time; a second caller waits here,
            // then sees the new flag.
            await _connectionSemaphore.WaitAsync();
            try
            {
                // Returning from inside the try still runs the finally, which raises
                // AfterConnecting with true.
                if (_connected)
                    return; // 如果已经连接，直接返回

                // 初始化定时器
                InitTimer();

                // 触发连接开始事件
                BeforeConnectingHandler(EventArgs.Empty);

                // The source cancels after the given number of seconds; with the default 3, an
                // open taking longer is cancelled.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                await _plc.OpenAsync(cts.Token);
                await HandleConnectionStateChangeAsync(_plc.IsConnected);
            }
            catch (OperationCanceledException)
            {
                // A cancelled open becomes a TimeoutException; it is not passed to OnErrorHandler,
                // and the next catch clause does not catch it because it is thrown from a sibling
                // catch.
                throw new TimeoutException($"连接超时，已超过{timeoutSeconds}秒");
            }
            catch (Exception ex)
            {
                OnErrorHandler(ex);
                // Any other failure is reported and rethrown wrapped, with the original exception
                // kept as the inner exception.
                throw new Exception("PLC连接失败", ex);
            }
            finally
            {
                // Raised on every path with the current flag, so handlers learn the outcome even
                // after a timeout or error.
                AfterConnectingHandler(_connected); // 错误时传false
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// 异步断开与PLC的连接
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Waits for any connect in progress so the two never run at the same moment.
            await _connectionSemaphore.WaitAsync();
            try
            {
                // Already disconnected returns without closing, so the library connection is left
                // as it is.
                if (!_connected)
                    return;

                // The async cleanup also clears _connected directly, so no Disconnected event
                // comes from this path.
                await CleanupConnectionResourcesAsync();
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        public void Disconnect()
        {
            // Cleanup runs only when the library reports a connection.
            if (_plc.IsConnected)
            {
                CleanupConnectionResources();
            }
            // The flag is copied from the library after closing, without raising Disconnected; the
            // poller is already gone, so no later tick raises it either.
            _connected = _plc.IsConnected;
        }

        // 异步清理方法
        private async Task CleanupConnectionResourcesAsync()
        {
            // The timer is disposed asynchronously so a callback in progress can finish before the
            // connection is closed.
            if (_timer != null)
            {
                await _timer.DisposeAsync();
                _timer = null;
            }
            // The library connection is closed after the poller stops, so no tick sees the close
            // and starts reconnecting.
            _plc.Close();
            // Cleared directly, bypassing HandleConnectionStateChangeAsync and its events.
            _connected = false;
        }

        // 同步清理方法
        private void CleanupConnectionResources()
        {
            // Stops polling first so a tick cannot notice the close below and start reconnecting.
            _timer?.Dispose();
            _timer = null;
            // _connected is left as it is here; the synchronous Disconnect refreshes it
            // afterwards.
            _plc.Close();
        }

        public void Dispose()
        {
            // Releases everything through the virtual overload, then tells the garbage collector
            // that no finalizer needs to run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overridable release step; a second call returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose is idempotent. The polling, heartbeat and ready timers, the semaphore and
            // the Plc object are released here.
            if (_disposed) return;

            // Managed objects are released only when called from Dispose, not from a finalizer.
            if (disposing)
            {
                _timer?.Dispose();
                _heartbeatTimer?.Dispose();
                _readyTimer?.Dispose();
                // The semaphore is disposed too, so ConnectAsync or DisconnectAsync after Dispose
                // cannot wait on it.
                _connectionSemaphore.Dispose();
                ((IDisposable)_plc)?.Dispose();
            }
            // Set last, so a repeated call still returns early after partial release.
            _disposed = true;
        }
        /// <summary>
        /// Value the heartbeat timer writes next; each tick stores the inverse of what was read
        /// back.
        /// </summary>
        public bool CurrentHeartbeat { get; private set; }
        /// <summary>
        /// 设置PLC心跳信号，定时发送心跳信号，并接收对方返回上来的信号
        /// </summary>
        /// <param name="heartbeatNode">心跳用的节点</param>
        /// <param name="cb">每次执行时返回当前心跳状态的回调</param>
        public void UseHeartbeat(S7PlcNode heartbeatNode, HeartbeatCallback? cb = null)
        {
            // Calling again replaces the previous heartbeat timer instead of adding a second one.
            _heartbeatTimer?.Dispose();
            // Fires at once and then every 500 ms on a thread-pool thread, independent of the
            // polling timer.
            _heartbeatTimer = new Timer((object? state) =>
            {
                // While disconnected or not running, nothing is written and the callback gets
                // false.
                if (!IsConnected || !IsRunning)
                {
                    cb?.Invoke(false);
                    return;
                }
                try
                {
                    var db = UseBlock(heartbeatNode.Db);
                    // Trace: starting false, a tick writes false, reads false back and stores
                    // true; the next tick writes true, reads true and stores false, so the bit
                    // alternates while the PLC does not change it in between.
                    db.WriteBool(heartbeatNode.Offset, CurrentHeartbeat);
                    bool ret = db.ReadBool(heartbeatNode.Offset);
                    // The read-back value, not the written one, decides the next value, so a
                    // change the PLC makes between the write and the read flips the sequence.
                    CurrentHeartbeat = !ret;
                    cb?.Invoke(CurrentHeartbeat);
                }
                catch (Exception ex)
                {
                    // Failures go only to the console, not to OnErrorHandler, and the callback
                    // gets false.
                    Console.WriteLine("执行心跳异常" + ex.Message);
                    cb?.Invoke(false);
                }
                return;
            }, null, 0, 500);
        }
        /// <summary>
        /// Value the ready timer writes on each tick; SetReadyStatus(bool) changes it.
        /// </summary>
        public bool CurrentReadyStatus { get; private set; }
        /// <summary>
        /// 设置PLC的Ready状态，当需要自动置True时传入true，若正常等待连接关闭可以考虑先不传入，后续手动设置为true
        /// </summary>
        /// <param name="readyNode">指定的Ready节点</param>
        /// <param name="ready"></param>
        public void UseReadyStatus(S7PlcNode readyNode, bool ready = true)
        {
            // Set before the timer starts, so the very first tick writes this value.
            CurrentReadyStatus = ready;
            // A second call replaces the earlier ready timer.
            _readyTimer?.Dispose();
            _readyTimer = new Timer((object? state) =>
            {
                try
                {
                    // Ticks while disconnected do nothing, and writing resumes as soon as the flag
                    // is true again.
                    if (!IsConnected)
                    {
                        return;
                    }
                    var db = UseBlock(readyNode.Db);
                    // The value is written again on every tick, not only when it changes.
                    db.WriteBool(readyNode.Offset, CurrentReadyStatus);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("设置Ready异常" + ex.Message);
                }
            }, null, 0, 500); // 每500毫秒执行一次
        }
        /// <summary>
        /// 设置就绪信号
        /// </summary>
        /// <param name="ready"></param>
        public void SetReadyStatus(bool ready = true)
        {
            // Only changes the stored value; a running ready timer writes it on its next tick, and
            // nothing is written without one.
            CurrentReadyStatus = ready;
        }
        /// <summary>
        /// 设置READY状态为true
        /// </summary>
        /// <param name="readyNode">READY节点</param>
        public void SetReadyStatus(S7PlcNode readyNode)
        {
            // A one-off write of true, independent of the ready timer and of CurrentReadyStatus;
            // when disconnected it returns without writing.
            if (!_connected)
            {
                return;
            }
            try
            {
                var db = UseBlock(readyNode.Db);
                // If a ready timer runs with CurrentReadyStatus false, its next tick overwrites
                // this true.
                db.WriteBool(readyNode.Offset, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("设置就绪状态异常" + ex.Message);
            }
        }
        /// <summary>
        /// 获取Ready节点的状态
        /// </summary>
        /// <param name="readyNode">就绪节点</param>
        /// <returns></returns>
        public bool GetReadyStatus(S7PlcNode readyNode)
        {
            // Disconnected and failed reads both answer false, so false alone does not tell the
            // cases apart.
            if (!_connected)
            {
                return false;
            }
            try
            {
                var db = UseBlock(readyNode.Db);
                // Reads the PLC bit directly, not CurrentReadyStatus.
                return db.ReadBool(readyNode.Offset);
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取就绪状态异常" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// 读取所管理的批量节点，批量读取优化读取效率，Items需要和PLC对应顺序的一致，类型必须是统一的且与PLC对应类型一致，支持char，bool，sint，int，uint，dint，udint，real，lreal，注意：bool不能越过8位,否则后面的都会有偏移量移位可能引发错误
        /// </summary>
        /// <param name="batchNode">批量管理节点,其中Items无需包含Offset</param>
        /// <returns>包含每个节点名称和对应值的字典</returns>
        public Dictionary<string, object> ReadBatchNode(S7PlcNode batchNode)
        {
            // A null node, no connection, empty Items, a bad offset or an unknown type all throw
            // before any PLC access.
            ArgumentNullException.ThrowIfNull(batchNode);

            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法执行批量读取操作。");
            }

            if (batchNode.Items == null || !batchNode.Items.Any())
            {
                throw new InvalidOperationException("批量读取操作失败：节点项目列表 (Items) 为空。");
            }

            // Parsing goes through Utils.TryParseOffset, not this class's TryParseOffset.
            if (!Utils.TryParseOffset(batchNode.Offset, out int startByteOffset, out int startBitOffset))
            {
                throw new ArgumentException($"批量读取操作失败：无效的起始地址格式 '{batchNode.Offset}'。", nameof(batchNode.Offset));
            }

            // The TIA type name decides both the byte count and the decoding branch below.
            Type csType = TypeHelper.ConvertTiaTypeToCSharpType(batchNode.Type);
            if (csType == null)
            {
                throw new ArgumentException($"批量读取操作失败：不支持的TIA类型 '{batchNode.Type}'。", nameof(batchNode.Type));
            }

            var results = new Dictionary<string, object>();
            int numberOfNodes = batchNode.Items.Count;

            int totalLengthToRead;
            int individualTypeSize = 0; // Size of a single item of csType in bytes

            // Bools are packed bits: a start bit of 3 with 10 items needs (3 + 10 + 7) / 8 = 2
            // bytes.
            if (csType == typeof(bool))
            {
                // For bools, read enough bytes to cover all the bits, from the start bit on.
                totalLengthToRead = (startBitOffset + numberOfNodes + 7) / 8; // Number of bytes needed for the bits
            }
            else
            {
                // For non-bool types, calculate total bytes required based on the type size.
                individualTypeSize = TypeHelper.GetTypeLength(batchNode.Type);
                // A type whose length TypeHelper cannot give is refused before reading.
                if (individualTypeSize <= 0)
                {
                    throw new ArgumentException($"批量读取操作失败：无法确定类型 '{batchNode.Type}' 的大小。", nameof(batchNode.Type));
                }
                // Fixed-size items lie back to back: five Real items of 4 bytes each make 20
                // bytes.
                totalLengthToRead = individualTypeSize * numberOfNodes;
            }


            // Guards against a computed size of 0 or less while items are present.
            if (totalLengthToRead <= 0 && numberOfNodes > 0) // Check size > 0 if nodes exist
            {
                throw new ArgumentException($"批量读取警告：类型 '{batchNode.Type}' 计算的读取字节数为0，但有 {numberOfNodes} 个项目。", nameof(batchNode.Type));
            }
            if (totalLengthToRead <= 0 && numberOfNodes == 0)
            {
                return results; // Nothing to read, return empty dictionary
            }


            try
            {
                // The whole range is fetched in one library call, without the 200-byte chunking
                // used by ReadRawBytes.
                byte[] bytesRead = _plc.ReadBytes(DataType.DataBlock, batchNode.Db, startByteOffset, totalLengthToRead);

                // A short result fails the whole batch; no partial dictionary is returned.
                if (bytesRead == null || bytesRead.Length < totalLengthToRead)
                {
                    throw new Exception($"批量读取操作失败：从PLC读取数据不足。期望 {totalLengthToRead} 字节，实际得到 {(bytesRead?.Length ?? 0)} 字节。DB: {batchNode.Db}, Offset: {startByteOffset}");
                }

                // Parse individual values from the read byte array
                for (int i = 0; i < numberOfNodes; i++)
                {
                    // Items are matched to positions by list order only, so their order must
                    // follow the PLC layout.
                    string nodeName = batchNode.Items[i];
                    object value = null;
                    int currentArrayRelativeOffset = 0;

                    // The i-th fixed-size item starts at i times the item size: with 4-byte items,
                    // item 3 starts at byte 12.
                    if (csType != typeof(bool)) // For fixed size types
                    {
                        currentArrayRelativeOffset = i * individualTypeSize;
                    }

                    try
                    {
                        // Trace with start bit 3: item 6 is absolute bit 9, which is byte 1, bit 1
                        // of the fetched bytes.
                        if (csType == typeof(bool))
                        {
                            // For bools, read the bit at its sequence index after the start bit
                            int byteIndex = (startBitOffset + i) / 8;
                            int bitIndex = (startBitOffset + i) % 8;
                            if (byteIndex < bytesRead.Length)
                            {
                                // The byte index is relative to the fetched array, which already
                                // begins at the start byte.
                                value = Utils.GetBit(bytesRead, byteIndex, bitIndex);
                            }
                            else
                            {
                                throw new IndexOutOfRangeException($"尝试读取bool值 '{nodeName}' 时，计算的字节索引 {byteIndex} 超出读取的字节数组范围 (长度 {bytesRead.Length})。");
                            }
                        }
                        else if (csType == typeof(byte))
                        {
                            value = bytesRead[currentArrayRelativeOffset];
                        }
                        else if (csType == typeof(sbyte))
                        {
                            value = (sbyte)bytesRead[currentArrayRelativeOffset];
                        }
                        else if (csType == typeof(short))
                        {
                            value = Utils.GetShort(bytesRead, currentArrayRelativeOffset);
                        }
                        else if (csType == typeof(ushort))
                        {
                            // The two bytes are reversed before BitConverter reads them, here
                            // without checking the host's byte order.
                            value = BitConverter.ToUInt16(bytesRead.Skip(currentArrayRelativeOffset).Take(individualTypeSize).Reverse().ToArray(), 0);
                        }
                        else if (csType == typeof(int))
                        {
                            value = Utils.GetInt(bytesRead, currentArrayRelativeOffset);
                        }
                        else if (csType == typeof(uint))
                        {
                            // Same reversal for four bytes.
                            value = BitConverter.ToUInt32(bytesRead.Skip(currentArrayRelativeOffset).Take(individualTypeSize).Reverse().ToArray(), 0);
                        }
                        else if (csType == typeof(float))
                        {
                            value = Utils.GetFloat(bytesRead, currentArrayRelativeOffset);
                        }
                        else if (csType == typeof(double))
                        {
                            value = Utils.GetDouble(bytesRead, currentArrayRelativeOffset);
                        }
                        else
                        {
                            throw new ArgumentException($"批量读取解析：节点 '{nodeName}' 的类型 '{batchNode.Type}' (C#: {csType.Name}) 的解析逻辑未在此处实现。");
                        }
                        // Add throws on a repeated item name, which the catch below turns into a
                        // failure of the whole batch.
                        results.Add(nodeName, value);
                    }
                    catch (Exception ex)
                    {
                        // Any decode failure aborts the batch; the outer catch then reports it and
                        // wraps it once more, so the caller sees two layers of wrapping.
                        throw new Exception($"批量读取解析时发生错误：节点 '{nodeName}' (类型 {batchNode.Type})。详细信息: {ex.Message}", ex);
                    }
                }
            }
            catch (PlcException plcEx)
            {
                // Library errors are reported, then rethrown with DB, offset, type and ErrorCode
                // in the message.
                OnErrorHandler(plcEx);
                throw new Exception($"批量读取操作与PLC通信失败：DB={batchNode.Db}, Offset={startByteOffset}, Type={batchNode.Type}。错误代码: {plcEx.ErrorCode}", plcEx);
            }
            catch (Exception ex)
            {
                // Every other error, including the decode failures wrapped above, is reported and
                // rethrown wrapped.
                OnErrorHandler(ex);
                throw new Exception($"批量读取操作发生未知错误：DB={batchNode.Db}, Offset={startByteOffset}, Type={batchNode.Type}。错误: {ex.Message}", ex);
            }

            return results;
        }

        /// <summary>
        /// Prepares a list of S7PlcNode objects for reading by calculating their StartAddress and EndAddress.
        /// Invalid nodes are handled by calling OnErrorHandler.
        /// The method processes each node, resolving its byte offset from the original Offset string
        /// and its C# data type to determine the absolute byte range (start and end) within the PLC data block.
        /// </summary>
        /// <param name="nodes">The collection of S7PlcNode objects to prepare.</param>
        /// <param name="errorMessages">A dictionary to store error messages for nodes that could not be prepared. Key is node title, value is error message.</param>
        /// <returns>A list of S7PlcNode objects that were successfully prepared for reading.
        /// These nodes will have their StartAddress and EndAddress properties populated for byte-level access (BitLength is preserved as provided).
        /// Invalid nodes are handled by calling OnErrorHandler and are NOT included in the returned list.</returns>
        private List<S7PlcNode> PrepareNodesForReading(IEnumerable<S7PlcNode> nodes, out Dictionary<string, string> errorMessages)
        {
            // Returns clones carrying byte ranges; problems are recorded per title and reported,
            // never thrown.
            var preparedNodes = new List<S7PlcNode>();
            errorMessages = new Dictionary<string, string>();

            if (nodes == null)
            {
                OnErrorHandler(new ArgumentNullException(nameof(nodes), "输入的节点列表为null。"));
                return preparedNodes;
            }

            foreach (var nodeInput in nodes)
            {
                // Null nodes and nodes with a blank Title cannot be keyed by title, so they get a
                // placeholder key.
                if (nodeInput == null || string.IsNullOrWhiteSpace(nodeInput.Title))
                {
                    // The placeholder counts the nodes handled so far: a null first node becomes
                    // "NullNode_AtIndex_0".
                    string problematicTitle = nodeInput?.Title ?? $"NullNode_AtIndex_{preparedNodes.Count + errorMessages.Count}";
                    string error = "输入的节点列表包含null节点或Title为空的节点。";
                    errorMessages[problematicTitle] = error;
                    OnErrorHandler(new ArgumentException(error, nameof(nodes)));
                    continue;
                }

                // Working on a clone leaves the caller's nodes without the StartAddress and
                // EndAddress set here.
                var currentNode = (S7PlcNode)nodeInput.Clone();

                // Nodes with an unparsable offset are recorded by title and left out of the
                // returned list.
                if (!Utils.TryParseOffset(currentNode.Offset, out int conceptualByteOffset, out int conceptualBitOffset))
                {
                    errorMessages[currentNode.Title] = $"节点 '{currentNode.Title}' (偏移量 '{currentNode.Offset}') 的地址解析失败。";
                    OnErrorHandler(new ArgumentException(errorMessages[currentNode.Title]));
                    continue;
                }

                // --- Determine byteCountNeeded based on type ---
                var typeNameLower = currentNode.Type; // Use original type name for matching, but compare insensitively
                // The C# type is looked up once and used for both sizing and the validity check
                // below.
                var csType = TypeHelper.ConvertTiaTypeToCSharpType(typeNameLower); // Get the C# type

                int byteCountNeeded;
                // char[] is sized from BitLength as a byte count, checked before the string
                // branch.
                if (typeNameLower.Equals("char[]", StringComparison.OrdinalIgnoreCase) || typeNameLower.Equals("CharArray", StringComparison.OrdinalIgnoreCase))
                {
                    // For char[] type, BitLength MUST specify the total number of bytes.
                    if (currentNode.BitLength <= 0)
                    {
                        errorMessages[currentNode.Title] = $"节点 '{currentNode.Title}' (类型 '{typeNameLower}') 的 BitLength ({currentNode.BitLength}) 无效，必须为正数。";
                        OnErrorHandler(new ArgumentException(errorMessages[currentNode.Title]));
                        continue;
                    }
                    // For char[], BitLength is taken as the number of bytes, not bits.
                    byteCountNeeded = currentNode.BitLength;
                }
                else if (csType == typeof(string))
                {
                    // For string, BitLength specifies max content length. S7 string has 2 length bytes.
                    int maxStringLength = (currentNode.BitLength > 0 && currentNode.BitLength <= 254) ? currentNode.BitLength : 254;
                    // A string with BitLength 20 needs 22 bytes; a BitLength of 0 or above 254
                    // falls back to 254, giving 256 bytes.
                    byteCountNeeded = maxStringLength + 2; // Max string body + 2 length bytes
                }
                else if (csType == typeof(bool))
                {
                    // A single bool is read from one byte
                    byteCountNeeded = 1;
                }
                else
                {
                    // For other fixed-size types (int, real, etc.), byteCountNeeded is solely from TypeHelper.
                    byteCountNeeded = TypeHelper.GetTypeLength(typeNameLower); // Use original type name
                }

                // Nodes whose type cannot be mapped to a C# type are rejected even when a length
                // was computed, char[] included.
                if (csType == null || byteCountNeeded <= 0)
                {
                    errorMessages[currentNode.Title] = $"节点 '{currentNode.Title}' (类型 '{typeNameLower}') 的C#类型未知或计算的长度无效 ({byteCountNeeded} 字节)。";
                    OnErrorHandler(new ArgumentException(errorMessages[currentNode.Title]));
                    continue;
                }

                // Only the byte part of the offset sets the range; a bool at 5.3 covers byte 5
                // alone.
                currentNode.StartAddress = conceptualByteOffset;
                // Inclusive end: a Real at byte 8 spans 8 to 11.
                currentNode.EndAddress = conceptualByteOffset + byteCountNeeded - 1;

                preparedNodes.Add(currentNode);
            }
            return preparedNodes;
        }
        /// <summary>
        /// 从PLC读取多个节点的数据，优化为每个DB仅执行一次ReadRawBytes。
        /// 处理单个节点的错误并更新错误消息。
        /// </summary>
        /// <param name="nodesToRead">要读取的节点列表。</param>
        /// <returns>包含每个节点名称和对应值的字典。解析失败的节点的值可能为null。</returns>
        public Dictionary<string, object> ReadNodes(List<S7PlcNode> nodesToRead)
        {
            // Prepares the nodes, makes one raw read per DB spanning all of them and decodes each
            // node from that buffer.
            Dictionary<string, object> results = new Dictionary<string, object>();
            Dictionary<string, string> errorMessagesFromPrepare;

            // Preparation failures never throw; they arrive as title-to-message entries.
            var nodesToProcess = PrepareNodesForReading(nodesToRead, out errorMessagesFromPrepare);

            // Failed titles are entered first with null, which is also what the parse loop below
            // uses to skip them.
            foreach (var errorEntry in errorMessagesFromPrepare)
            {
                results[errorEntry.Key] = null; // Mark nodes with preparation errors as null in results
            }

            // Nothing valid to read means no PLC access at all, not even the connection check.
            if (!nodesToProcess.Any())
            {
                return results;
            }

            // Group nodes by DB
            var groupedNodes = nodesToProcess.GroupBy(n => n.Db);

            // One raw read per DB, whatever the gaps between the nodes inside it.
            foreach (var group in groupedNodes)
            {
                int dbNumber = group.Key;
                var nodesInCurrentDb = group.ToList();

                if (!nodesInCurrentDb.Any()) continue;

                // Example: an Int at 0 (bytes 0 to 1) and a Real at 100 (bytes 100 to 103) give a
                // span of 0 to 103, 104 bytes read as one 104-byte chunk.
                int minReadAddress = nodesInCurrentDb.Min(n => n.StartAddress);
                int maxReadAddress = nodesInCurrentDb.Max(n => n.EndAddress);

                // A temporary node that only carries the span; ReadRawBytes uses its DB, addresses
                // and Title.
                var readOperationNode = new S7PlcNode
                {
                    Db = dbNumber,
                    StartAddress = minReadAddress,
                    EndAddress = maxReadAddress,
                    Title = $"OptimizedRead_DB{dbNumber}_From{minReadAddress}_To{maxReadAddress}"
                };

                // Spans over 200 bytes are read in chunks by ReadRawBytes, which also throws when
                // the connection is gone.
                byte[] bulkReadBytes = ReadRawBytes(readOperationNode, autoSplit: true);

                // A failed span nulls every node of that DB that has no entry yet and moves on to
                // the next DB.
                if (bulkReadBytes == null)
                {
                    foreach (var nodeInGroup in nodesInCurrentDb.Where(n => !results.ContainsKey(n.Title)))
                    {
                        results[nodeInGroup.Title] = null;
                    }
                    continue;
                }

                // A node is decoded unless its title already maps to null, which covers titles
                // that failed preparation.
                foreach (var node in nodesInCurrentDb)
                {
                    // Skip nodes whose result was already set to null (e.g. preparation errors)
                    if (!results.ContainsKey(node.Title) || results[node.Title] != null)
                    {
                        try
                        {
                            // Offsets inside the buffer are counted from the span start: the Real
                            // at 100 in the example decodes at buffer index 100.
                            int relativeOffset = node.StartAddress - minReadAddress;
                            Type csType = TypeHelper.ConvertTiaTypeToCSharpType(node.Type);
                            object value = null;

                            int calculatedNodeByteLength = node.EndAddress - node.StartAddress + 1;
                            // Checks the node's whole prepared range against the buffer before any
                            // branch reads from it.
                            if (relativeOffset < 0 || relativeOffset + calculatedNodeByteLength > bulkReadBytes.Length)
                            {
                                throw new IndexOutOfRangeException($"节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}, 请求地址 {node.StartAddress}-{node.EndAddress}) 的计算相对偏移量 [{relativeOffset}..{relativeOffset + calculatedNodeByteLength - 1}] 超出了读取的字节块范围 [0..{bulkReadBytes.Length - 1}]。");
                            }

                            // For chars, node.BitLength tells the total number of bytes.

                            var typeNameLower = node.Type; // Use node.Type from the prepared node

                            // --- Specific handling per original TIA type ---
                            if (typeNameLower.Equals("char[]", StringComparison.OrdinalIgnoreCase) || typeNameLower.Equals("CharArray", StringComparison.OrdinalIgnoreCase))
                            {
                                // As in preparation, BitLength is the byte count for char[].
                                int expectedBytesAsChars = node.BitLength; // Using original BitLength as expected byte count

                                if (expectedBytesAsChars <= 0)
                                {
                                    // BitLength must be positive for char[] to indicate expected length
                                    throw new ArgumentException($"节点 '{node.Title}' (类型 '{typeNameLower}') 的 BitLength ({expectedBytesAsChars}) 无效，必须为正数才能解析。");
                                }

                                if (relativeOffset + expectedBytesAsChars > bulkReadBytes.Length)
                                {
                                    throw new IndexOutOfRangeException($"节点 '{node.Title}' (类型 '{typeNameLower}') 请求的长度 ({expectedBytesAsChars}字节) 从相对偏移 {relativeOffset} 开始，超出了读取的字节块边界 ({bulkReadBytes.Length}字节)。");
                                }

                                // The bytes are decoded as ASCII; zero bytes stay in the returned
                                // string as NUL characters.
                                value = Encoding.ASCII.GetString(bulkReadBytes, relativeOffset, expectedBytesAsChars);
                            }
                            else if (csType == typeof(bool))
                            {
                                // Read a single bit based on the bit part of Offset.
                                if (Utils.TryParseOffset(node.Offset, out int bitStartingByteOffsetInNode, out int bitStartingBitOffsetInNode))
                                {
                                    // The byte position comes from the prepared StartAddress and
                                    // the bit from the offset's bit part: "5.3" reads bit 3 of the
                                    // buffer byte for address 5.
                                    value = Utils.GetBit(bulkReadBytes, relativeOffset, bitStartingBitOffsetInNode);
                                }
                                else
                                {
                                    throw new ArgumentException($"无法为bool节点 '{node.Title}' 解析位偏移量: {node.Offset}");
                                }
                            }
                            else if (csType == typeof(string))
                            {
                                // ParseS7String extracts the string within the S7 structure at relativeOffset.
                                value = Utils.ParseS7String(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(byte))
                            {
                                // For byte (fixed size), read 1 byte at relativeOffset.
                                value = bulkReadBytes[relativeOffset];
                            }
                            else if (csType == typeof(sbyte))
                            {
                                // For sbyte (fixed size), read 1 byte at relativeOffset.
                                value = (sbyte)bulkReadBytes[relativeOffset];
                            }
                            else if (csType == typeof(short))
                            {
                                // For short (fixed size), read 2 bytes starting at relativeOffset.
                                value = Utils.GetShort(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(ushort))
                            {
                                // For ushort (fixed size), read 2 bytes.
                                if (BitConverter.IsLittleEndian)
                                    value = BitConverter.ToUInt16(bulkReadBytes.Skip(relativeOffset).Take(2).Reverse().ToArray(), 0);
                                else
                                    value = BitConverter.ToUInt16(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(int))
                            {
                                // For int (fixed size), read 4 bytes.
                                value = Utils.GetInt(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(uint))
                            {
                                // For uint (fixed size), read 4 bytes.
                                if (BitConverter.IsLittleEndian)
                                    value = BitConverter.ToUInt32(bulkReadBytes.Skip(relativeOffset).Take(4).Reverse().ToArray(), 0);
                                else
                                    value = BitConverter.ToUInt32(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(float))
                            {
                                // For float (fixed size), read 4 bytes.
                                value = Utils.GetFloat(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(double))
                            {
                                // For double (fixed size), read 8 bytes.
                                value = Utils.GetDouble(bulkReadBytes, relativeOffset);
                            }
                            else
                            {
                                // Types with no branch are reported per node and end as null.
                                throw new NotSupportedException($"节点 '{node.Title}' 的类型 '{node.Type}' (C#: {csType?.Name}) 在ReadNodes中不被支持解析。");
                            }
                            // Successful values overwrite any entry that an earlier node with the
                            // same title left.
                            results[node.Title] = value;
                        }
                        catch (Exception ex)
                        {
                            // A decode failure affects only this node; the other nodes of the DB
                            // are still decoded.
                            results[node.Title] = null;
                            OnErrorHandler(new Exception($"解析节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}) 的值时发生错误: {ex.Message}", ex));
                        }
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// 异步方法：从PLC读取多个节点的数据，优化为每个DB仅执行一次异步的ReadRawBytesAsync。
        /// 处理单个节点的错误并更新错误消息。
        /// </summary>
        /// <param name="nodesToRead">要读取的节点列表。</param>
        /// <returns>一个任务，其结果是包含每个节点名称和对应值的字典。</returns>
        public async Task<Dictionary<string, object>> ReadNodesAsync(List<S7PlcNode> nodesToRead)
        {
            // Same flow as ReadNodes, but each DB's span is read with the concurrent chunked
            // reader.
            Dictionary<string, object> results = new Dictionary<string, object>();
            Dictionary<string, string> errorMessagesFromPrepare;

            // Preparation is synchronous; only the raw reads are awaited.
            var nodesToProcess = PrepareNodesForReading(nodesToRead, out errorMessagesFromPrepare);

            foreach (var errorEntry in errorMessagesFromPrepare)
            {
                results[errorEntry.Key] = null; // Mark nodes with preparation errors as null in results
            }

            if (!nodesToProcess.Any())
            {
                return results;
            }

            // Group nodes by DB
            var groupedNodes = nodesToProcess.GroupBy(n => n.Db);

            foreach (var group in groupedNodes)
            {
                int dbNumber = group.Key;
                var nodesInCurrentDb = group.ToList();

                if (!nodesInCurrentDb.Any()) continue;

                int minReadAddress = nodesInCurrentDb.Min(n => n.StartAddress);
                int maxReadAddress = nodesInCurrentDb.Max(n => n.EndAddress);

                var readOperationNode = new S7PlcNode
                {
                    Db = dbNumber,
                    StartAddress = minReadAddress,
                    EndAddress = maxReadAddress,
                    Title = $"OptimizedReadAsync_DB{dbNumber}_From{minReadAddress}_To{maxReadAddress}"
                };

                // DBs are still handled one after another; only the chunks inside one span are
                // read concurrently.
                byte[] bulkReadBytes = await ReadRawBytesAsync(readOperationNode, autoSplit: true);

                // A failed span nulls that DB's remaining nodes, as in ReadNodes.
                if (bulkReadBytes == null)
                {
                    foreach (var nodeInGroup in nodesInCurrentDb.Where(n => !results.ContainsKey(n.Title)))
                    {
                        results[nodeInGroup.Title] = null;
                    }
                    continue;
                }

                // Parse individual values
                foreach (var node in nodesInCurrentDb)
                {
                    // Skip nodes whose result was already set to null (e.g. preparation errors)
                    if (!results.ContainsKey(node.Title) || results[node.Title] != null)
                    {
                        // Decoding is the same as in ReadNodes, branch for branch.
                        try
                        {
                            // Relative offset from the span start, as in the synchronous version.
                            int relativeOffset = node.StartAddress - minReadAddress;
                            Type csType = TypeHelper.ConvertTiaTypeToCSharpType(node.Type);
                            object value = null;

                            int calculatedNodeByteLength = node.EndAddress - node.StartAddress + 1;
                            // Whole-range bounds check before any branch reads.
                            if (relativeOffset < 0 || relativeOffset + calculatedNodeByteLength > bulkReadBytes.Length)
                            {
                                throw new IndexOutOfRangeException($"节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}, 请求地址 {node.StartAddress}-{node.EndAddress}) 的计算相对偏移量 [{relativeOffset}..{relativeOffset + calculatedNodeByteLength - 1}] 超出了读取的字节块范围 [0..{bulkReadBytes.Length - 1}]。");
                            }

                            // For chars, node.BitLength tells the total number of bytes.

                            var typeNameLower = node.Type; // Use node.Type from the prepared node

                            // --- Specific handling per original TIA type ---
                            if (typeNameLower.Equals("char[]", StringComparison.OrdinalIgnoreCase) || typeNameLower.Equals("CharArray", StringComparison.OrdinalIgnoreCase))
                            {
                                int expectedBytesAsChars = node.BitLength; // Using original BitLength as expected byte count

                                if (expectedBytesAsChars <= 0)
                                {
                                    throw new ArgumentException($"异步解析节点 '{node.Title}' (类型 '{typeNameLower}') 的 BitLength ({expectedBytesAsChars}) 无效，必须为正数才能解析。");
                                }

                                if (relativeOffset + expectedBytesAsChars > bulkReadBytes.Length)
                                {
                                    throw new IndexOutOfRangeException($"异步解析节点 '{node.Title}' (类型 '{typeNameLower}') 请求的长度 ({expectedBytesAsChars}字节) 从相对偏移 {relativeOffset} 开始，超出了读取的字节块边界 ({bulkReadBytes.Length}字节)。");
                                }

                                // ASCII decoding of exactly BitLength bytes.
                                value = Encoding.ASCII.GetString(bulkReadBytes, relativeOffset, expectedBytesAsChars);
                            }
                            else if (csType == typeof(bool))
                            {
                                // Read a single bit based on the bit part of Offset.
                                if (Utils.TryParseOffset(node.Offset, out int bitStartingByteOffsetInNode, out int bitStartingBitOffsetInNode))
                                {
                                    // Byte from the prepared address, bit from the offset string.
                                    value = Utils.GetBit(bulkReadBytes, relativeOffset, bitStartingBitOffsetInNode);
                                }
                                else
                                {
                                    throw new ArgumentException($"无法为bool节点 '{node.Title}' 解析位偏移量: {node.Offset}");
                                }
                            }
                            else if (csType == typeof(string))
                            {
                                // ParseS7String extracts the string within the S7 structure at relativeOffset.
                                value = Utils.ParseS7String(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(byte))
                            {
                                // For byte (fixed size), read 1 byte at relativeOffset.
                                value = bulkReadBytes[relativeOffset];
                            }
                            else if (csType == typeof(sbyte))
                            {
                                // For sbyte (fixed size), read 1 byte at relativeOffset.
                                value = (sbyte)bulkReadBytes[relativeOffset];
                            }
                            else if (csType == typeof(short))
                            {
                                // For short (fixed size), read 2 bytes starting at relativeOffset.
                                value = Utils.GetShort(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(ushort))
                            {
                                // For ushort (fixed size), read 2 bytes.
                                if (BitConverter.IsLittleEndian)
                                    value = BitConverter.ToUInt16(bulkReadBytes.Skip(relativeOffset).Take(2).Reverse().ToArray(), 0);
                                else
                                    value = BitConverter.ToUInt16(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(int))
                            {
                                // For int (fixed size), read 4 bytes.
                                value = Utils.GetInt(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(uint))
                            {
                                // For uint (fixed size), read 4 bytes.
                                if (BitConverter.IsLittleEndian)
                                    value = BitConverter.ToUInt32(bulkReadBytes.Skip(relativeOffset).Take(4).Reverse().ToArray(), 0);
                                else
                                    value = BitConverter.ToUInt32(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(float))
                            {
                                // For float (fixed size), read 4 bytes.
                                value = Utils.GetFloat(bulkReadBytes, relativeOffset);
                            }
                            else if (csType == typeof(double))
                            {
                                // For double (fixed size), read 8 bytes.
                                value = Utils.GetDouble(bulkReadBytes, relativeOffset);
                            }
                            else
                            {
                                // Unsupported types are reported and end as null.
                                throw new NotSupportedException($"节点 '{node.Title}' 的类型 '{node.Type}' (C#: {csType?.Name}) 在ReadNodesAsync中不被支持解析。");
                            }
                            // Stored under the node's title.
                            results[node.Title] = value;
                        }
                        catch (Exception ex)
                        {
                            // Failures stay per node.
                            results[node.Title] = null;
                            OnErrorHandler(new Exception($"异步解析节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}) 的值时发生错误: {ex.Message}", ex));
                        }
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// 内部核心方法：向PLC写入一块连续的原始字节数据。
        /// 此方法不支持自动分片，如果数据长度超出单次写入限制，应调用者处理或它将报错。
        /// </summary>
        /// <param name="dbNumber">数据块编号。</param>
        /// <param name="startAddress">起始地址 (字节)。</param>
        /// <param name="data">要写入的原始字节数据。</param>
        /// <returns>写入是否成功。</returns>
        public bool WriteRawBytes(int dbNumber, int startAddress, byte[] data)
        {
            // Null data and a missing connection throw; every other problem is reported and
            // returns false.
            ArgumentNullException.ThrowIfNull(data);
            if (!IsConnected)
            {
                throw new InvalidOperationException("PLC未连接，无法写入原始字节。");
            }
            // DB number 0 and negative numbers are refused before any PLC access.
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
            // An empty array is refused instead of sending an empty write.
            if (data.Length == 0)
            {
                OnErrorHandler(new ArgumentException("要写入的数据不能为空数组。", nameof(data)));
                return false;
            }
            // The read chunk limit also caps a single write: 200 bytes pass, 201 are refused, and
            // nothing is split.
            if (data.Length > MAX_READ_CHUNK_SIZE) // 使用 MAX_READ_CHUNK_SIZE 作为单次操作的限制
            {
                OnErrorHandler(new ArgumentOutOfRangeException(nameof(data), $"写入的字节长度 ({data.Length}) 超出单次操作允许的最大范围 ({MAX_READ_CHUNK_SIZE})。WriteRawBytes 不支持自动分片。"));
                return false;
            }

            try
            {
                // One library call writes the whole array starting at startAddress.
                _plc.WriteBytes(DataType.DataBlock, dbNumber, startAddress, data);
                return true;
            }
            catch (PlcException pe)
            {
                OnErrorHandler(new Exception($"向DB{dbNumber}地址{startAddress}写入{data.Length}字节时发生PLC通信错误，错误代码: {pe.ErrorCode}。详细: {pe.Message}", pe));
                return false;
            }
            catch (Exception ex)
            {
                OnErrorHandler(new Exception($"向DB{dbNumber}地址{startAddress}写入{data.Length}字节时发生未知错误。详细: {ex.Message}", ex));
                return false;
            }
        }
        /// <summary>
        /// 辅助方法：准备单个节点的写入数据，包括获取值、解析地址和序列化为字节数组。
        /// </summary>
        /// <param name="node">要准备数据的节点。</param>
        /// <param name="valueOverride">如果提供了值，则优先使用此值而不是节点自身的Value。</param>
        /// <returns>一个元组，包含(字节数组, 绝对字节偏移, 节点内位偏移, 准备错误)。如果准备成功，错误字段为null。</returns>
        private (byte[] data, int byteOffset, int bitOffset, Exception prepError) _PrepareNodeDataForWrite(S7PlcNode node, object? valueOverride)
        {
            // A null override falls back to the node's own Value, so a null cannot be written
            // through the override.
            object? valueToUse = valueOverride ?? node.Value;
            // A null value is refused for every type except string, which becomes an empty string
            // below.
            if (valueToUse == null && !node.Type.Equals("string", StringComparison.OrdinalIgnoreCase))
            {
                if (node.Type.Equals("bool", StringComparison.OrdinalIgnoreCase))
                {
                    return (null, 0, 0, new ArgumentNullException(nameof(valueToUse), $"布尔节点 '{node.Title}' 的写入值不能为空。"));
                }
                return (null, 0, 0, new ArgumentNullException(nameof(valueToUse), $"节点 '{node.Title}' 的写入值为空。"));
            }
            // Addresses are parsed with Utils.TryParseOffset; the bit part matters only for bool.
            if (!Utils.TryParseOffset(node.Offset, out int byteOffset, out int bitOffset))
            {
                return (null, 0, 0, new ArgumentException($"节点 '{node.Title}' 的偏移量 '{node.Offset}' 无效。"));
            }

            try
            {
                // Type names are matched in invariant lower case, so "Real" and "REAL" both reach
                // the real case.
                switch (node.Type.ToLowerInvariant())
                {
                    case "bool":
                        if (valueToUse == null) return (null, byteOffset, bitOffset, new ArgumentNullException(nameof(valueToUse), $"布尔节点 '{node.Title}' 的写入值不能为空。"));
                        // The byte holds 0 or 1 only as a carrier; the batch writer sends the bool
                        // with WriteBit using the offsets, not this byte.
                        return (new[] { Convert.ToByte(Convert.ToBoolean(valueToUse)) }, byteOffset, bitOffset, null);
                    case "byte":
                        return (new[] { Convert.ToByte(valueToUse) }, byteOffset, 0, null);
                    case "sint":
                        // A SInt is range-checked through sbyte, then stored as its raw byte: -1
                        // becomes 0xFF.
                        return (new[] { (byte)Convert.ToSByte(valueToUse) }, byteOffset, 0, null);
                    case "int":
                        // Reversed on little-endian hosts so the most significant byte comes
                        // first: 258 becomes the bytes 01 02.
                        byte[] intBytes = BitConverter.GetBytes(Convert.ToInt16(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(intBytes);
                        return (intBytes, byteOffset, 0, null);
                    case "uint":
                        byte[] uintBytes = BitConverter.GetBytes(Convert.ToUInt16(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(uintBytes);
                        return (uintBytes, byteOffset, 0, null);
                    case "dint":
                        // DInt takes four bytes in the same big-endian order.
                        byte[] dintBytes = BitConverter.GetBytes(Convert.ToInt32(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(dintBytes);
                        return (dintBytes, byteOffset, 0, null);
                    case "udint":
                        byte[] udintBytes = BitConverter.GetBytes(Convert.ToUInt32(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(udintBytes);
                        return (udintBytes, byteOffset, 0, null);
                    case "real":
                        // Real is the 4-byte IEEE single, reversed the same way.
                        byte[] realBytes = BitConverter.GetBytes(Convert.ToSingle(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(realBytes);
                        return (realBytes, byteOffset, 0, null);
                    case "lreal":
                        // LReal is the 8-byte IEEE double, reversed the same way.
                        byte[] lrealBytes = BitConverter.GetBytes(Convert.ToDouble(valueToUse));
                        if (BitConverter.IsLittleEndian) Array.Reverse(lrealBytes);
                        return (lrealBytes, byteOffset, 0, null);
                    case "string":
                        // A null string value becomes an empty string.
                        string s_val = valueToUse?.ToString() ?? "";
                        // Same length rule as reading: BitLength 1 to 254 is used as given,
                        // anything else becomes 254.
                        int maxStrLen = (node.BitLength > 0 && node.BitLength <= 254) ? node.BitLength : 254;
                        // Utils.ConvertToS7StringByteArray builds the bytes from the text and that
                        // maximum length.
                        return (Utils.ConvertToS7StringByteArray(s_val, maxStrLen), byteOffset, 0, null);
                    case "char[]":
                    case "chararray":
                        // char[] needs a positive BitLength as its byte count.
                        if (node.BitLength <= 0) return (null, 0, 0, new ArgumentException($"节点 '{node.Title}' (类型 {node.Type}) 的 BitLength 必须为正。"));
                        string c_val = valueToUse?.ToString() ?? "";
                        var paddedString = c_val;
                        // Values are fitted to exactly BitLength characters: with BitLength 4,
                        // "ABCDEF" becomes "ABCD" and "AB" becomes "AB" plus two NUL characters.
                        if (paddedString.Length > node.BitLength)
                        {
                            paddedString = paddedString.Substring(0, node.BitLength);
                        }
                        else if (paddedString.Length < node.BitLength)
                        {
                            paddedString = paddedString.PadRight(node.BitLength, '\0');
                        }
                        // ASCII encoding keeps one byte per character, so the array length equals
                        // BitLength.
                        return (Encoding.ASCII.GetBytes(paddedString), byteOffset, 0, null);
                    default:
                        // Types without a case are refused, such as datetime, which the
                        // single-node WriteNode handles.
                        return (null, 0, 0, new NotSupportedException($"节点 '{node.Title}' 的类型 '{node.Type}' 不支持直接转换为字节数组进行批量写入。"));
                }
            }
            catch (Exception ex)
            {
                // Conversion failures such as an overflowing Int16 or an unparsable string come
                // back as an InvalidCastException wrapping the original.
                return (null, 0, 0, new InvalidCastException($"转换节点 '{node.Title}' 的值 '{valueToUse}' (目标类型 '{node.Type}') 失败: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// 内部核心方法：处理写入请求的同步或异步逻辑。
        /// </summary>
        /// <param name="nodesToProcess">要写入的节点及其值的列表。</param>
        /// <param name="isAsync">指示是异步还是同步模式。</param>
        /// <returns>成功写入的节点数量。</returns>
        private async Task<int> _ProcessWriteRequestsInternalAsync(
            IEnumerable<KeyValuePair<S7PlcNode, object?>> nodesToProcess,
            bool isAsync)
        {
            // A null or empty request returns 0 before the connection check, so it never throws.
            if (nodesToProcess == null || !nodesToProcess.Any()) return 0;
            // Every other request needs a live connection and throws otherwise.
            if (!IsConnected) throw new InvalidOperationException("PLC未连接，无法执行写入操作。");

            var preparedWrites = new List<WriteOperationItem>();
            int errorCount = 0;
            // Pairs with a null node are skipped without any event or error.
            foreach (var pair in nodesToProcess)
            {
                if (pair.Key == null) continue;
                // Each node is serialized on its own first; a failure affects only that node.
                var (data, byteOffset, bitOffset, prepError) = _PrepareNodeDataForWrite(pair.Key, pair.Value);
                var item = new WriteOperationItem(pair.Key, pair.Value, data, byteOffset, bitOffset, prepError);
                preparedWrites.Add(item);
                // Failed preparations are reported and raised on the node right away and take no
                // part in any write.
                if (prepError != null)
                {
                    OnErrorHandler(prepError);
                    pair.Key.RaiseWriteFailed(pair.Value, prepError);
                    errorCount++;
                }
            }

            // Only prepared items are written; none left means 0 successes.
            var validOperations = preparedWrites.Where(item => item.PreparationError == null).ToList();
            if (!validOperations.Any()) return 0;

            int successCount = 0;
            // Writes are grouped per DB, and the DBs are processed one after another.
            var operationsByDb = validOperations.GroupBy(item => item.Node.Db);

            foreach (var dbGroup in operationsByDb)
            {
                int currentDb = dbGroup.Key;
                // Bools are written individually with WriteBit, so neighbouring bits in the same
                // byte are not overwritten.
                var boolItemsInDb = dbGroup.Where(item => item.IsBool).ToList();
                // Non-bool items are sorted by byte offset so adjacent ones become neighbours in
                // the list for merging.
                var byteItemsInDb = dbGroup.Where(item => !item.IsBool && item.PreparedBytes != null && item.PreparedBytes.Length > 0)
                                             .OrderBy(item => item.AbsoluteByteOffset)
                                             .ToList();

                var boolTasks = new List<Task>();
                foreach (var boolItem in boolItemsInDb)
                {
                    // Each bool raises its own success or failure event and counts once on
                    // success.
                    Action boolWriteAction = () => {
                        try
                        {
                            // The bit is written from the value to attempt, at the byte and bit
                            // parsed from the offset.
                            _plc.WriteBit(DataType.DataBlock, currentDb, boolItem.AbsoluteByteOffset, boolItem.BitOffset, Convert.ToBoolean(boolItem.ValueToAttempt));
                            boolItem.Node.RaiseWriteSucceeded(boolItem.ValueToAttempt);
                            // Interlocked, because in async mode several actions add to the
                            // counter from different threads.
                            Interlocked.Increment(ref successCount);
                        }
                        catch (Exception ex)
                        {
                            var wrappedEx = new Exception($"写入布尔节点 '{boolItem.Node.Title}' (DB{currentDb}, Offset {boolItem.Node.Offset}) 失败: {ex.Message}", ex);
                            OnErrorHandler(wrappedEx);
                            boolItem.Node.RaiseWriteFailed(boolItem.ValueToAttempt, wrappedEx);
                        }
                    };
                    // Async mode runs each write on the thread pool; sync mode runs it inline on
                    // the caller's thread.
                    if (isAsync) boolTasks.Add(Task.Run(boolWriteAction));
                    else boolWriteAction();
                }
                // All bool writes of a DB finish before its byte blocks are written.
                if (isAsync && boolTasks.Any()) await Task.WhenAll(boolTasks);

                var byteTasks = new List<Task>();
                var currentNodeBlock = new List<WriteOperationItem>();
                var currentDataBlockStream = new MemoryStream();

                // Local function that writes one merged block; it captures currentDb, byteTasks
                // and successCount from the enclosing loop.
                void ProcessBlock(List<WriteOperationItem> blockOperations, byte[] dataToWrite)
                {
                    // An empty block or empty data writes nothing.
                    if (!blockOperations.Any() || dataToWrite.Length == 0) return;
                    // The block starts at its first item's offset, since items are sorted and
                    // contiguous.
                    int blockStartAddress = blockOperations.First().AbsoluteByteOffset;
                    // 拷贝当前块的节点与值，块列表随后会被清空复用
                    var blockNodes = blockOperations.Select(op => op.Node).ToList();
                    // Copies of the nodes and values, so the deferred write still sees them after
                    // the caller clears and reuses the block list.
                    var blockValuesToWrite = blockOperations.Select(op => op.ValueToAttempt).ToList();

                    Action blockWriteAction = (() => {
                        try
                        {
                            // One WriteBytes call per block; dataToWrite is a fresh array from
                            // ToArray, so resetting the stream afterwards does not change it.
                            _plc.WriteBytes(DataType.DataBlock, currentDb, blockStartAddress, dataToWrite);
                            for (int i = 0; i < blockNodes.Count; i++)
                            {
                                blockNodes[i].RaiseWriteSucceeded(blockValuesToWrite[i]);
                            }
                            // A successful block counts each of its nodes once.
                            Interlocked.Add(ref successCount, blockNodes.Count);
                        }
                        catch (Exception ex)
                        {
                            var wrappedEx = new Exception($"写入数据块 (DB{currentDb}, 起始地址 {blockStartAddress}, 长度 {dataToWrite.Length}) 失败: {ex.Message}", ex);
                            OnErrorHandler(wrappedEx);
                            // A failed block fails every node in it with the same wrapped
                            // exception.
                            for (int i = 0; i < blockNodes.Count; i++) blockNodes[i].RaiseWriteFailed(blockValuesToWrite[i], wrappedEx);
                        }
                    });
                    // Async blocks run concurrently on the thread pool; sync blocks run inline in
                    // address order.
                    if (isAsync) byteTasks.Add(Task.Run(blockWriteAction));
                    else blockWriteAction();
                }

                // Example: an Int at 0 (2 bytes) and a DInt at 2 (4 bytes) merge into one 6-byte
                // write at 0, while a Real at 10 starts a new block.
                for (int i = 0; i < byteItemsInDb.Count; i++)
                {
                    var currentItem = byteItemsInDb[i];
                    if (currentItem.PreparedBytes == null || currentItem.PreparedBytes.Length == 0) continue;

                    // An empty block takes the item without a size check.
                    if (!currentNodeBlock.Any()) // First item in a new block
                    {
                        currentNodeBlock.Add(currentItem);
                        currentDataBlockStream.Write(currentItem.PreparedBytes, 0, currentItem.PreparedBytes.Length);
                    }
                    else
                    {
                        // Contiguity is judged against the last item added, using its serialized
                        // byte length.
                        var previousItemInBlock = currentNodeBlock.Last();
                        // Check for contiguity: current item must start exactly after the previous item's data ends
                        if (currentItem.AbsoluteByteOffset == previousItemInBlock.AbsoluteByteOffset + previousItemInBlock.DataLengthInBytes)
                        {
                            // Check if adding this item exceeds MAX_READ_CHUNK_SIZE
                            if ((currentDataBlockStream.Length + currentItem.DataLengthInBytes) <= MAX_READ_CHUNK_SIZE)
                            {
                                // Joins the block only while the block stays within 200 bytes.
                                currentNodeBlock.Add(currentItem);
                                currentDataBlockStream.Write(currentItem.PreparedBytes, 0, currentItem.PreparedBytes.Length);
                            }
                            else // Exceeds max chunk size, end current block and start new one
                            {
                                // A block would exceed 200 bytes, so the current one is written
                                // first and the item starts a new block.
                                ProcessBlock(currentNodeBlock, currentDataBlockStream.ToArray());
                                currentNodeBlock.Clear();
                                currentDataBlockStream.SetLength(0);
                                currentNodeBlock.Add(currentItem);
                                currentDataBlockStream.Write(currentItem.PreparedBytes, 0, currentItem.PreparedBytes.Length);
                            }
                        }
                        else // Not contiguous, end current block and start new one
                        {
                            // A gap or overlap also ends the block; the item then starts a new
                            // one.
                            ProcessBlock(currentNodeBlock, currentDataBlockStream.ToArray());
                            currentNodeBlock.Clear();
                            currentDataBlockStream.SetLength(0);
                            currentNodeBlock.Add(currentItem);
                            currentDataBlockStream.Write(currentItem.PreparedBytes, 0, currentItem.PreparedBytes.Length);
                        }
                    }
                }
                // Flushes the last open block of this DB.
                if (currentNodeBlock.Any())
                {
                    ProcessBlock(currentNodeBlock, currentDataBlockStream.ToArray());
                }
                // The stream is released per DB; the blocks' byte arrays are separate copies.
                currentDataBlockStream.Dispose();
                // In async mode all block writes of this DB finish before the next DB starts.
                if (isAsync && byteTasks.Any()) await Task.WhenAll(byteTasks);
            }
            // Counts nodes written, not write calls; failed nodes are not subtracted since they
            // were never counted.
            return successCount;
        }


        /// <summary>
        /// 将节点列表中各节点的 Value 写入到对应的PLC节点。
        /// 连续的非布尔节点会合并写入，单块长度不超过 <see cref="MAX_READ_CHUNK_SIZE"/>。
        /// </summary>
        /// <param name="nodesToWrite">要写入的节点列表。每个节点应包含 DB、Offset、Type 和 Value 属性。</param>
        /// <returns>成功写入的节点数量。</returns>
        public int WriteNodes(List<S7PlcNode> nodesToWrite)
        {
            // Pairs each node with its own Value; a null list becomes an empty sequence and
            // returns 0.
            var nodesAndValues = nodesToWrite?.Select(n => new KeyValuePair<S7PlcNode, object?>(n, n?.Value)) ?? new List<KeyValuePair<S7PlcNode, object?>>();
            // With isAsync false nothing is awaited, so the task is already complete when
            // GetResult reads it.
            return _ProcessWriteRequestsInternalAsync(nodesAndValues, false).GetAwaiter().GetResult();
        }
        /// <summary>
        /// 将字典中指定的值写入到对应的PLC节点。
        /// 连续的非布尔节点会合并写入，单块长度不超过 <see cref="MAX_READ_CHUNK_SIZE"/>。
        /// </summary>
        /// <param name="nodesAndValuesToWrite">一个字典，键是要写入的 <see cref="S7PlcNode"/> 对象，值是相应的要写入的数据。</param>
        /// <returns>成功写入的节点数量。</returns>
        public int WriteNodes(Dictionary<S7PlcNode, object?> nodesAndValuesToWrite)
        {
            // The dictionary's values are used instead of the nodes' Value properties; a null
            // dictionary returns 0.
            return _ProcessWriteRequestsInternalAsync(nodesAndValuesToWrite, false).GetAwaiter().GetResult();
        }
        /// <summary>
        /// 异步方法：将节点列表中各节点的 Value 写入到对应的PLC节点。
        /// 连续的非布尔节点会合并写入，单块长度不超过 <see cref="MAX_READ_CHUNK_SIZE"/>。
        /// </summary>
        /// <param name="nodesToWrite">要写入的节点列表。每个节点应包含 DB、Offset、Type 和 Value 属性。</param>
        /// <returns>成功写入的节点数量。</returns>
        public async Task<int> WriteNodesAsync(List<S7PlcNode> nodesToWrite)
        {
            // Same pairing as the synchronous List overload, with bool and block writes run
            // concurrently.
            var nodesAndValues = nodesToWrite?.Select(n => new KeyValuePair<S7PlcNode, object?>(n, n?.Value)) ?? new List<KeyValuePair<S7PlcNode, object?>>();
            return await _ProcessWriteRequestsInternalAsync(nodesAndValues, true);
        }
        /// <summary>
        /// 异步方法：将字典中指定的值写入到对应的PLC节点。
        /// 连续的非布尔节点会合并写入，单块长度不超过 <see cref="MAX_READ_CHUNK_SIZE"/>。
        /// </summary>
        /// <param name="nodesAndValuesToWrite">一个字典，键是要写入的 <see cref="S7PlcNode"/> 对象，值是相应的要写入的数据。</param>
        /// <returns>成功写入的节点数量。</returns>
        public async Task<int> WriteNodesAsync(Dictionary<S7PlcNode, object?> nodesAndValuesToWrite)
        {
            // Dictionary values override node values, with concurrent writes per DB.
            return await _ProcessWriteRequestsInternalAsync(nodesAndValuesToWrite, true);
        }

        // 辅助类
        private class WriteOperationItem
        {
            /// <summary>
            /// Kept so success and failure events can be raised on the caller's node.
            /// </summary>
            public S7PlcNode Node { get; }
            /// <summary>
            /// The value as given, raised with the node's events; the write itself uses the
            /// prepared bytes or, for bools, this value.
            /// </summary>
            public object ValueToAttempt { get; }
            /// <summary>
            /// Big-endian serialized value, or null when preparation failed.
            /// </summary>
            public byte[] PreparedBytes { get; }
            /// <summary>
            /// Byte part of the node's offset, used for sorting and contiguity.
            /// </summary>
            public int AbsoluteByteOffset { get; }
            /// <summary>
            /// Bit part of the offset; only bool writes use it.
            /// </summary>
            public int BitOffset { get; }
            public int DataLengthInBytes { get; }
            /// <summary>
            /// Non-null marks an item that is never written.
            /// </summary>
            public Exception PreparationError { get; }
            /// <summary>
            /// Compared without case, matching the lower-case switch that prepared the bytes.
            /// </summary>
            public bool IsBool => Node.Type.Equals("bool", StringComparison.OrdinalIgnoreCase);

            public WriteOperationItem(S7PlcNode node, object valueToAttempt, byte[] preparedBytes, int absoluteByteOffset, int bitOffset, Exception prepError)
            {
                Node = node;
                ValueToAttempt = valueToAttempt;
                PreparedBytes = preparedBytes;
                AbsoluteByteOffset = absoluteByteOffset;
                BitOffset = bitOffset;
                PreparationError = prepError;
                // A failed preparation gives length 0, so such an item can never extend a block.
                DataLengthInBytes = preparedBytes?.Length ?? 0;
            }
        }
    }
}

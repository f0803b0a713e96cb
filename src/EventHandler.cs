namespace Connection.S7;

/// <summary>
/// 成功写入事件处理
/// </summary>
/// <param name="node"></param>
/// <param name="writtenValue"></param>
public delegate void WriteSuccessHandler(S7PlcNode node, object writtenValue);

/// <summary>
/// 失败写入事件处理
/// </summary>
/// <param name="node"></param>
/// <param name="attemptedValue"></param>
/// <param name="exception"></param>
public delegate void WriteFailedHandler(S7PlcNode node, object attemptedValue, Exception exception);

/*
 * Holds a named set of PLC node definitions keyed by Title, compared ordinal and case-insensitive.
 * AddNode rejects a second node with an equal title, while UpdateOrAddNode replaces the node with
 * that title in place or appends a new one. Because of this, GetNode and RemoveNode find at most
 * one node per title.
 */
namespace Connection.S7;

public class S7PlcNodeStruct
{
    private readonly List<S7PlcNode> _nodes;
    
    public string Name { get; set; }
    
    /// <summary>
    /// Returns a read-only wrapper over the live list, so later adds and removals show through it,
    /// but callers cannot change the list.
    /// </summary>
    public IReadOnlyList<S7PlcNode> Nodes => _nodes.AsReadOnly();

    public int Count => _nodes.Count;
    
    /// <summary>
    /// 构造函数。
    /// </summary>
    /// <param name="name">结构体的名称，用于标识和区分不同的库点位。</param>
    /// <exception cref="ArgumentException">当结构体名称为null或空字符串时抛出。</exception>
    public S7PlcNodeStruct(string name)
    {
        // Whitespace-only names are rejected as well as null and empty ones.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("结构体名称不能为空。", nameof(name));
        }
        Name = name;
        _nodes = new List<S7PlcNode>();
    }
    
   
    public void AddNode(S7PlcNode node)
    {
        ArgumentNullException.ThrowIfNull(node, nameof(node));
        if (string.IsNullOrWhiteSpace(node.Title))
        {
            throw new ArgumentException("节点的Title不能为空。", nameof(S7PlcNode.Title));
        }
        // "Pump1" and "PUMP1" count as the same title, so adding the second throws
        // ArgumentException and leaves the list unchanged.
        if (_nodes.Any(n => n.Title.Equals(node.Title, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"标题为 '{node.Title}' 的节点已存在于结构体 '{Name}' 中。", nameof(S7PlcNode.Title));
        }
        _nodes.Add(node);
    }
    
    /// <summary>
    /// 根据节点标题从库中移除一个点位定义。
    /// </summary>
    /// <param name="nodeTitle">要移除节点的标题。</param>
    /// <returns>如果节点被成功移除则返回true；如果未找到对应标题的节点，则返回false。</returns>
    public bool RemoveNode(string nodeTitle)
    {
        if (string.IsNullOrWhiteSpace(nodeTitle)) return false;
        var nodeToRemove = _nodes.FirstOrDefault(n => n.Title.Equals(nodeTitle, StringComparison.OrdinalIgnoreCase));
        // A blank title or no match returns false without touching the list.
        return nodeToRemove != null && _nodes.Remove(nodeToRemove);
    }

    /// <summary>
    /// 根据节点标题获取库中的一个点位定义。
    /// </summary>
    /// <param name="nodeTitle">要获取的节点的标题。</param>
    /// <returns>如果找到则返回 <see cref="S7PlcNode"/> 对象；否则返回null。</returns>
    public S7PlcNode GetNode(string nodeTitle)
    {
        if (string.IsNullOrWhiteSpace(nodeTitle)) return null;
        return _nodes.FirstOrDefault(n => n.Title.Equals(nodeTitle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 清空结构库中的所有点位定义。
    /// </summary>
    public void ClearNodes()
    {
        _nodes.Clear();
    }

    /// <summary>
    /// 更新一个已存在的节点（基于Title匹配），或者如果节点不存在则添加它。
    /// </summary>
    /// <param name="nodeToUpdateOrAdd">包含更新信息或新节点信息的 <see cref="S7PlcNode"/>。</param>
    public void UpdateOrAddNode(S7PlcNode nodeToUpdateOrAdd)
    {
        ArgumentNullException.ThrowIfNull(nodeToUpdateOrAdd, nameof(nodeToUpdateOrAdd));
        if (string.IsNullOrWhiteSpace(nodeToUpdateOrAdd.Title))
        {
            throw new ArgumentException("节点的Title不能为空。", nameof(S7PlcNode.Title));
        }

        var existingNodeIndex = _nodes.FindIndex(n => n.Title.Equals(nodeToUpdateOrAdd.Title, StringComparison.OrdinalIgnoreCase));
        if (existingNodeIndex != -1)
        {
            // The replacement takes the old node's position, so the order of Nodes stays as first
            // inserted; the old object is dropped, not updated.
            _nodes[existingNodeIndex] = nodeToUpdateOrAdd; // 替换旧节点
        }
        else
        {
            _nodes.Add(nodeToUpdateOrAdd); // 添加新节点
        }
    }
}

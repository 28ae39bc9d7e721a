/// <summary>
/// Holds two tree nodes together, one as head and one as tail.
/// </summary>
internal sealed class NodePair {
    internal TreeNode Head;
    internal TreeNode Tail;
}

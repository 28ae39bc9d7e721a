/// <summary>
/// Binary tree node holding a 16-bit key, left and right child links, and a red flag.
/// </summary>
internal sealed class TreeNode {
    internal bool IsRed;
    internal ushort Key;
    internal TreeNode Left;
    internal TreeNode Right;
}

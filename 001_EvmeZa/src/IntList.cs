/// <summary>
/// Growable list of ints over an array that starts with 16 slots. Add appends a value and returns
/// its position, the indexer reads by position, and ToArray copies out exactly Count items.
/// </summary>
internal class IntList {
    private int[] items;
    private int count;
    public int Count {
        get {
            return count;
        }
    }
    public int this[int index] {
        get {
            return items[index];
        }
    }
    public IntList() {
        items = new int[16];
    }
    public int Add(int value) {
        if (count == items.Length) {
            // Capacity starts at 16 and is never zero, so doubling always makes room: 16 becomes
            // 32, then 64.
            int[] grown = new int[count * 2];
            System.Array.Copy(items, 0, grown, 0, count);
            items = grown;
        }
        items[count] = value;
        int index = count;
        count = index + 1;
        return index;
    }
    public int[] ToArray() {
        int[] result = new int[count];
        System.Array.Copy(items, 0, result, 0, count);
        return result;
    }
}

/*
 * Keeps a list of container regions, each an offset, a size and a free flag. Lookup takes the
 * first free entry big enough, freeing flags the entry at an exact offset, and Defragment sorts by
 * offset and merges touching free entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dallevo.Core.Container;

public sealed class ChunkMap
{
    public List<ChunkEntry> Chunks { get; set; } = new();

    public void AddChunk(long offset, long size, bool free)
    {
        Chunks.Add(new ChunkEntry { Offset = offset, Size = size, IsFree = free });
    }

    public ChunkEntry? FindFreeChunk(long requiredSize)
    {
        // First fit in list order; the entry is returned whole and is neither split nor marked
        // used.
        return Chunks.FirstOrDefault(chunk => chunk.IsFree && chunk.Size >= requiredSize);
    }

    public void FreeChunk(long offset)
    {
        var chunk = Chunks.FirstOrDefault(c => c.Offset == offset);
        if (chunk != null)
        {
            chunk.IsFree = true;
        }
    }

    public void Defragment()
    {
        Chunks = Chunks.OrderBy(c => c.Offset).ToList();
        
        for (int i = 0; i < Chunks.Count - 1; i++)
        {
            var current = Chunks[i];
            var next = Chunks[i + 1];
            
            if (current.IsFree && next.IsFree && current.Offset + current.Size == next.Offset)
            {
                current.Size += next.Size;
                Chunks.RemoveAt(i + 1);
                // Stepping back rechecks the grown entry, so free [0,10), [10,15) and [15,20) all
                // merge into [0,20).
                i--;
            }
        }
    }

    public class ChunkEntry
    {
        public long Offset { get; set; }
        public long Size { get; set; }
        public bool IsFree { get; set; }
    }
}

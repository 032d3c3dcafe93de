using System;
using System.Collections.Generic;

namespace EasyHttpServer.Utils;
/// <summary>
/// Finds where a byte pattern stands in a raw request buffer.
/// </summary>
public static class ByteSearch
{
    /// <summary>
    /// Every index at which pattern starts in data, ascending; empty when there is none.
    /// </summary>
    public static int[] IndexesOf(byte[] data, byte[] pattern)
    {
        return IndexesOf(data, pattern, 0);
    }

    /// <summary>
    /// The same, from index start on.
    /// </summary>
    public static int[] IndexesOf(byte[] data, byte[] pattern, int start)
    {
        var found = new List<int>();
        for (int i = start; i <= data.Length - pattern.Length; i++)
        {
            if (data.AsSpan(i).StartsWith(pattern))
                found.Add(i);
        }
        return found.ToArray();
    }
}

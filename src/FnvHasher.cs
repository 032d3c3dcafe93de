#pragma warning disable 1591

internal sealed class FnvHasher
{
    /// <summary>
    /// FNV-1a 32-bit over UTF-16 code units, not UTF-8 bytes; a null string yields 0.
    /// </summary>
    internal static uint ComputeStringHash(string s)
    {
        uint num = 0U;
        if (s != null)
        {
            num = 2166136261U;

            for (int i = 0; i < s.Length; ++i)
            {
                // The product wraps modulo 2^32, as the project is built unchecked.
                num = (s[i] ^ num) * 16777619U;
            }
        }
        return num;
    }
}

#pragma warning restore 1591

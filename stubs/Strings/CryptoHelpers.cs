// Stand-in for the hidden string table, which is not part of this project. It decodes nothing:
// every string answers a marker that names its offset.
namespace Strings;
internal static class CryptoHelpers
{
    internal static string LookupString(int offset)
    {
        return "<hidden string 0x" + offset.ToString("X") + ">";
    }
}

/*
 * Static helpers shared across the server: ASCII byte patterns, a byte-size formatter, Windows
 * storage extensions that test for a file or empty a folder tree, and methods returning redirect,
 * 404 and content-type strings. Nearly all text output comes from
 * Strings.CryptoHelpers.LookupString by integer index, so the literal strings are defined by that
 * table rather than here. The methods keep no state of their own; only authorizedIp is mutable,
 * and it is shared by every caller in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;

namespace EasyHttpServer.Utils;
public static class Util
{
    internal static byte[] ContentTypeBytes = Encoding.ASCII.GetBytes("Content-Type");
    /// <summary>
    /// CRLF CRLF, the sequence that ends an HTTP header block.
    /// </summary>
    internal static byte[] HeaderEndBytes = Encoding.ASCII.GetBytes("\r\n\r\n");
    internal static byte[] BoundaryEndBytes = Encoding.ASCII.GetBytes("\r\n\r\n\r\n---");
    internal static byte[] DashBytes = Encoding.ASCII.GetBytes("----------");
    /// <summary>
    /// Static and mutable, so every user of Util sees and changes the same list.
    /// </summary>
    public static List<string> authorizedIp = new List<string>();
    internal static DateTime ReferenceDate = new DateTime(2014, 5, 7, 23, 16, 0);

    /// <summary>
    /// Picks the largest 1024-power unit not above the value, e.g. 1536 gives log1024 ≈ 1.06, floor
    /// 1, 1536/1024 = 1.5 rounded to one decimal, then suffixes[1]; long.MaxValue reaches place 6,
    /// the last of the seven suffixes.
    /// </summary>
    internal static string FormatByteSize(long bytes)
    {
        var suffixes = new string[] { Strings.CryptoHelpers.LookupString(10), Strings.CryptoHelpers.LookupString(16), Strings.CryptoHelpers.LookupString(24), Strings.CryptoHelpers.LookupString(32), Strings.CryptoHelpers.LookupString(40), Strings.CryptoHelpers.LookupString(48), Strings.CryptoHelpers.LookupString(56) };
        // Zero is handled separately because Math.Log(0) is negative infinity and would give an
        // invalid index.
        if (bytes == 0L)
            return Strings.CryptoHelpers.LookupString(64) + suffixes[0];
        // The unit is chosen from the magnitude and the sign reapplied at the end; Math.Abs throws
        // OverflowException for long.MinValue.
        var absolute = Math.Abs(bytes);
        var place = Convert.ToInt32(Math.Floor(Math.Log(absolute, 1024)));
        var number = Math.Round(absolute / Math.Pow(1024, place), 1);
        // ToString uses the current culture, so the decimal separator can vary.
        return (Math.Sign(bytes) * number).ToString() + Strings.CryptoHelpers.LookupString(70) + suffixes[place];
    }

    /// <summary>
    /// Any exception from GetFileAsync, not only a missing file, is reported as false.
    /// </summary>
    public static async Task<bool> DoesFileExistAsync(this IStorageFolder folder, string fileName)
    {
        try
        {
            await folder.GetFileAsync(fileName);
            return true;
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Empties the folder recursively but leaves the folder itself in place; each subfolder is
    /// emptied first, then deleted.
    /// </summary>
    internal async static Task DeleteFolderAsync(this StorageFolder folder, StorageDeleteOption option)
    {
        foreach (var file in await folder.GetFilesAsync())
            await file.DeleteAsync(option);
        foreach (var subFolder in await folder.GetFoldersAsync())
        {
            await subFolder.DeleteFolderAsync(option);
            await subFolder.DeleteAsync(option);
        }
    }

    internal static void Placeholder(string message)
    {
    }

    /// <summary>
    /// The path is inserted verbatim between two looked-up strings.
    /// </summary>
    public static string getRedirectHeader(string path)
    {
        return Strings.CryptoHelpers.LookupString(76) + path + Strings.CryptoHelpers.LookupString(196);
    }

    public static string get404Header()
    {
        return Strings.CryptoHelpers.LookupString(246);
    }

    /// <summary>
    /// Compares the lowercased extension against looked-up strings in order and returns the
    /// matching value; several extensions share one result, and an unmatched or missing extension
    /// returns the empty string.
    /// </summary>
    public static string getContentType(string filename)
    {
        var contentType = "";
        var extension = Path.GetExtension(filename).ToLower();
        if (extension == Strings.CryptoHelpers.LookupString(376))
        {
            contentType = Strings.CryptoHelpers.LookupString(612);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(388))
        {
            contentType = Strings.CryptoHelpers.LookupString(678);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(402))
        {
            contentType = Strings.CryptoHelpers.LookupString(678);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(414))
        {
            contentType = Strings.CryptoHelpers.LookupString(732);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(426))
        {
            contentType = Strings.CryptoHelpers.LookupString(784);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(438))
        {
            contentType = Strings.CryptoHelpers.LookupString(838);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(450))
        {
            contentType = Strings.CryptoHelpers.LookupString(894);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(462))
        {
            contentType = Strings.CryptoHelpers.LookupString(894);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(476))
        {
            contentType = Strings.CryptoHelpers.LookupString(894);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(488))
        {
            contentType = Strings.CryptoHelpers.LookupString(894);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(502))
        {
            contentType = Strings.CryptoHelpers.LookupString(950);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(514))
        {
            contentType = Strings.CryptoHelpers.LookupString(1012);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(526))
        {
            contentType = Strings.CryptoHelpers.LookupString(1012);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(540))
        {
            contentType = Strings.CryptoHelpers.LookupString(1084);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(552))
        {
            contentType = Strings.CryptoHelpers.LookupString(1168);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(564))
        {
            contentType = Strings.CryptoHelpers.LookupString(1234);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(576))
        {
            contentType = Strings.CryptoHelpers.LookupString(1318);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(588))
        {
            contentType = Strings.CryptoHelpers.LookupString(1372);
        }
        else if (extension == Strings.CryptoHelpers.LookupString(600))
        {
            contentType = Strings.CryptoHelpers.LookupString(1428);
        }

        return contentType;
    }
}

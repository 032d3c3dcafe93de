/*
 * Checks ByteSearch on a short ASCII buffer, plus the folder helpers DoesFileExistAsync and
 * DeleteFolderAsync on fresh folders under the temporary folder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EasyHttpServer.Utils;
using Windows.Storage;
using Xunit;

namespace BackEnd.Tests;
/// <summary>
/// The rules that the jobs rest on: finding the parts of a request, and the storage helpers.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// "--" stands at 2, 6 and 10. The last match ends at the final byte, index 11, which checks
    /// that the loop runs up to data.Length - pattern.Length = 10 inclusive.
    /// </summary>
    private static readonly byte[] Data = Encoding.ASCII.GetBytes("ab--cd--ef--");
    private static readonly byte[] Dashes = Encoding.ASCII.GetBytes("--");

    [Fact]
    public void ByteSearchFindsEveryMatchInOrderUpToTheEnd()
    {
        Assert.Equal(new[] { 2, 6, 10 }, ByteSearch.IndexesOf(Data, Dashes));
    }

    [Fact]
    public void ByteSearchSkipsMatchesBeforeTheStart()
    {
        // Start 3 lies past the match at 2, which is skipped, while the matches at 6 and 10 are
        // kept.
        Assert.Equal(new[] { 6, 10 }, ByteSearch.IndexesOf(Data, Dashes, 3));
    }

    [Fact]
    public void ByteSearchWithoutMatchIsEmpty()
    {
        Assert.Empty(ByteSearch.IndexesOf(Data, Encoding.ASCII.GetBytes("xy")));
    }

    [Fact]
    public async Task DoesFileExistTellsPresentFromAbsent()
    {
        // A GUID in the name gives each run its own folder, so leftovers from earlier runs don't
        // change the answer.
        StorageFolder folder = await ApplicationData.Current.TemporaryFolder.CreateFolderAsync("exists-" + Guid.NewGuid(), CreationCollisionOption.OpenIfExists);
        await folder.CreateFileAsync("present.txt", CreationCollisionOption.ReplaceExisting);

        Assert.True(await folder.DoesFileExistAsync("present.txt"));
        Assert.False(await folder.DoesFileExistAsync("absent.txt"));
    }

    [Fact]
    public async Task DeleteFolderEmptiesNestedFoldersAndKeepsTheFolder()
    {
        StorageFolder folder = await ApplicationData.Current.TemporaryFolder.CreateFolderAsync("delete-" + Guid.NewGuid(), CreationCollisionOption.OpenIfExists);
        await folder.CreateFileAsync("top.txt", CreationCollisionOption.ReplaceExisting);
        StorageFolder nested = await folder.CreateFolderAsync("nested", CreationCollisionOption.OpenIfExists);
        await nested.CreateFileAsync("inner.txt", CreationCollisionOption.ReplaceExisting);

        // The test expects all contents, nested folders too, to be gone while the folder itself
        // stays.
        await folder.DeleteFolderAsync(StorageDeleteOption.Default);

        Assert.True(Directory.Exists(folder.Path));
        Assert.Empty(Directory.GetFileSystemEntries(folder.Path));
    }
}

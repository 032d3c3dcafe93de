// Stand-in for the Windows Runtime (Windows.Storage and the storage extensions of System.IO),
// which this machine lacks: only the members that the project calls, over .NET files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        ReplaceExisting = 1,
        OpenIfExists = 3,
    }

    public enum NameCollisionOption
    {
        ReplaceExisting = 1,
    }

    public enum StorageDeleteOption
    {
        Default = 0,
    }

    public interface IStorageFolder
    {
        Task<StorageFile> GetFileAsync(string name);
    }

    public sealed class StorageFolder : IStorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            string path = System.IO.Path.Combine(Path, desiredName);
            new FileStream(path, options == CreationCollisionOption.ReplaceExisting ? FileMode.Create : FileMode.OpenOrCreate).Dispose();
            return Task.FromResult(new StorageFile(path));
        }

        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            string path = System.IO.Path.Combine(Path, desiredName);
            // The option is ignored: an existing folder is opened with its contents kept even for
            // ReplaceExisting, where the Windows Runtime replaces the existing folder.
            return Task.FromResult(new StorageFolder(Directory.CreateDirectory(path).FullName));
        }

        public Task<StorageFolder> GetFolderAsync(string name)
        {
            string path = System.IO.Path.Combine(Path, name);
            if (!Directory.Exists(path))
                throw new FileNotFoundException(null, path);
            return Task.FromResult(new StorageFolder(path));
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            return StorageFile.GetFileFromPathAsync(System.IO.Path.Combine(Path, name));
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return Task.FromResult<IReadOnlyList<StorageFile>>(Directory.GetFiles(Path).Select(path => new StorageFile(path)).ToList());
        }

        public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            return Task.FromResult<IReadOnlyList<StorageFolder>>(Directory.GetDirectories(Path).Select(path => new StorageFolder(path)).ToList());
        }

        public Task DeleteAsync(StorageDeleteOption option)
        {
            Directory.Delete(Path, true);
            return Task.CompletedTask;
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(null, path);
            return Task.FromResult(new StorageFile(path));
        }

        public Task MoveAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
        {
            string path = System.IO.Path.Combine(destinationFolder.Path, desiredNewName);
            File.Move(Path, path, option == NameCollisionOption.ReplaceExisting);
            Path = path;
            return Task.CompletedTask;
        }

        public Task DeleteAsync(StorageDeleteOption option)
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    public sealed class ApplicationDataContainer
    {
        public IDictionary<string, object> Values { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// The program's folders, LocalState and TempState, in one folder for it under the user's local
    /// application data, created when first used.
    /// </summary>
    public sealed class ApplicationData
    {
        private static readonly string Root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BackEnd");

        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder => new StorageFolder(Directory.CreateDirectory(System.IO.Path.Combine(Root, "LocalState")).FullName);

        public StorageFolder TemporaryFolder => new StorageFolder(Directory.CreateDirectory(System.IO.Path.Combine(Root, "TempState")).FullName);

        /// <summary>
        /// The settings live only in this in-memory dictionary and are lost when the process ends.
        /// Windows Runtime local settings persist across runs.
        /// </summary>
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this StorageFile windowsRuntimeFile)
        {
            return Task.FromResult<Stream>(File.OpenWrite(windowsRuntimeFile.Path));
        }

        public static Task<Stream> OpenStreamForReadAsync(this StorageFile windowsRuntimeFile)
        {
            return Task.FromResult<Stream>(File.OpenRead(windowsRuntimeFile.Path));
        }

        /// <summary>
        /// Takes '\' as well as '/'; a missing file, or a missing folder on its path, throws
        /// FileNotFoundException.
        /// </summary>
        public static async Task<Stream> OpenStreamForReadAsync(this IStorageFolder rootDirectory, string relativePath)
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(Path.Combine(((StorageFolder)rootDirectory).Path, relativePath.Replace('\\', '/').TrimStart('/')));
            return await file.OpenStreamForReadAsync();
        }
    }
}

// Stand-in for the Windows Runtime (Windows.ApplicationModel), which this machine lacks: the
// package is the program's own folder.
using System;
using Windows.Storage;

namespace Windows.ApplicationModel;
public sealed class Package
{
    public static Package Current { get; } = new Package();

    public StorageFolder InstalledLocation { get; } = new StorageFolder(AppContext.BaseDirectory);
}

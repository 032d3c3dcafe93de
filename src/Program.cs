using System;
using System.Threading;
using System.Threading.Tasks;
using EasyHttpServer.Server;
using Windows.Storage;

namespace EasyHttpServer;
/// <summary>
/// Sets the server going as the app did: the HTTP port and the announce address come from the
/// arguments, uploads land in the folder Uploads of the local folder.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = int.Parse(args[0]);
        HttpServer.UploadFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("Uploads", CreationCollisionOption.OpenIfExists);

        var server = new HttpServer(port);
        server.broadcastAddress = args[1];
        server.Connected += sender => Console.WriteLine("Connected");
        server.NewFile += sender => Console.WriteLine("New file");
        await server.init();

        Console.WriteLine("Listening on " + (server.GetWiFiIpAddress() ?? Environment.MachineName) + ":" + port + ", uploads on port " + (port + 1) + " into " + HttpServer.UploadFolder.Path);
        await Task.Delay(Timeout.Infinite);
    }
}

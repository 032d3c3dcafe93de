/*
 * Runs end-to-end tests against a live server over loopback on three ports: HTTP on port, uploads
 * on port + 1, and the UDP announce on port + 2. xunit builds a new instance for each test and
 * runs InitializeAsync before the test and DisposeAsync after it, so each test gets its own server
 * and port. Requests go out as raw bytes through SendAsync, GetAsync, PostAsync and UploadAsync,
 * and the answers are compared as whole strings. Pages and a custom handler are registered on the
 * running server to watch which one answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EasyHttpServer.Server;
using EasyHttpServer.Utils;
using Strings;
using Windows.Storage;
using Xunit;

namespace BackEnd.Tests;
/// <summary>
/// Each test starts a real HttpServer as the start does and talks to it over loopback. The tests
/// share Util.authorizedIp and HttpServer.UploadFolder, so they stay in this one class, which
/// xunit runs serially.
/// </summary>
public class HttpServerTests : IAsyncLifetime
{
    /// <summary>
    /// A fresh free port per instance, so servers from earlier tests don't clash. Only this port is
    /// probed, and the test takes port + 1 and port + 2 as they come.
    /// </summary>
    private readonly int port = FreePort();
    private HttpServer server;
    private bool connected;

    public async Task InitializeAsync()
    {
        HttpServer.UploadFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("Uploads", CreationCollisionOption.OpenIfExists);
        // Starts every test logged out. Tests that need a login add the loopback address
        // themselves.
        Util.authorizedIp.Clear();
        server = new HttpServer(port) { broadcastAddress = "127.0.0.1" };
        // Set by the Connected event; ClientNotLoggedInIsRedirectedToLogin checks it after its
        // first request.
        server.Connected += sender => connected = true;
        await server.init();
    }

    public Task DisposeAsync()
    {
        server.Dispose();
        return Task.CompletedTask;
    }

    private static int FreePort()
    {
        // Port 0 makes the system pick an unused port. The probe is stopped again so the server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return free;
    }

    private async Task<string> SendAsync(byte[] request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        NetworkStream stream = client.GetStream();
        await stream.WriteAsync(request);
        var response = new MemoryStream();
        // Reads until the server closes the connection, so every request here depends on the
        // server closing after its answer; otherwise the call waits forever.
        await stream.CopyToAsync(response);
        return Encoding.UTF8.GetString(response.ToArray());
    }

    private Task<string> GetAsync(string path)
    {
        return SendAsync(Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: localhost\r\n\r\n"));
    }

    /// <summary>
    /// A post whose header lines are split as the server splits them, with its length line first.
    /// </summary>
    private Task<string> PostAsync(string path, params string[] lines)
    {
        // The line separator and the name of the length header come from the string table. Every
        // call declares a length of 3, which the last line "a=1" in
        // RequestReachesTheRegisteredPage exactly fills.
        string line = CryptoHelpers.LookupString(0x6D8);
        return SendAsync(Encoding.UTF8.GetBytes("POST " + path + " HTTP/1.1" + line + CryptoHelpers.LookupString(0x6B6) + ": 3" + line + string.Join(line, lines)));
    }

    /// <summary>
    /// Sends an upload; a refused one must be closed by the server at once, without being stored.
    /// </summary>
    private async Task UploadAsync(string name, int nameLength, byte[] content, bool refused)
    {
        byte[] header = new byte[16];
        // Bytes 0 to 11 stay zero and bytes 12 to 15 hold the name length in the machine's byte
        // order. For example, "upload-" plus a 36-character GUID plus ".bin" is 47 bytes, so 47
        // goes in these four bytes, followed by the name and then the content.
        BitConverter.GetBytes(nameLength).CopyTo(header, 12);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port + 1);
        await client.GetStream().WriteAsync(header.Concat(Encoding.UTF8.GetBytes(name)).Concat(content).ToArray());
        if (refused)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                // A read of 0 bytes means the server closed the connection, and a reset surfaces
                // as IOException, which is also accepted. If the server keeps the connection open,
                // the 10 second token cancels the read and the test fails.
                Assert.Equal(0, await client.GetStream().ReadAsync(new byte[1], timeout.Token));
            }
            catch (IOException)
            {
            }
            Assert.False(File.Exists(Path.Combine(HttpServer.UploadFolder.Path, name)));
        }
    }

    private sealed class WritingPage : PageInterface
    {
        public bool logout;

        public override async Task<bool> init(HttpServerRequest req)
        {
            // Echoes the path and each post parameter, then returns false, so the server sends
            // nothing more for this request.
            await resp.WriteAsync(Encoding.UTF8.GetBytes("page " + path + string.Concat(req.postParameters.Select(post => " " + post.name + "=" + post.value))));
            return false;
        }

        public override bool isLogoutPage()
        {
            return logout;
        }
    }

    private sealed class Handler : CustomPageInterface
    {
        public bool answers;

        public override async Task<bool> rewrite(Stream resp, HttpServerRequest req)
        {
            if (answers)
                await resp.WriteAsync(Encoding.ASCII.GetBytes("custom"));
            // True tells the server that this handler answered. With false, the tests expect the
            // registered page to answer instead.
            return answers;
        }
    }

    [Fact]
    public async Task UploadReceiverStoresTheFileInTheUploadFolder()
    {
        string name = "upload-" + Guid.NewGuid() + ".bin";
        // Holds 255 and CR LF so the stored bytes prove nothing was decoded or cut at a line end.
        byte[] content = { 0, 1, 2, 255, 13, 10, 65 };
        Util.authorizedIp.Add("127.0.0.1");
        await UploadAsync(name, Encoding.UTF8.GetByteCount(name), content, false);

        string stored = Path.Combine(HttpServer.UploadFolder.Path, name);
        // Waits up to 100 × 50 ms = 5 seconds, because the file appears only after the server has
        // stored it.
        for (int i = 0; i < 100 && !File.Exists(stored); i++)
            await Task.Delay(50);
        Assert.Equal(content, File.ReadAllBytes(stored));
    }

    [Fact]
    public async Task UploadIsRefusedWithoutLoginOrWithANameLongerThanTheData()
    {
        string name = "refused-" + Guid.NewGuid() + ".bin";
        // No login yet, so the upload must be refused.
        await UploadAsync(name, Encoding.UTF8.GetByteCount(name), new byte[] { 1 }, true);

        Util.authorizedIp.Add("127.0.0.1");
        // 9000 is far more than the name plus one content byte that are actually sent, and -1 is
        // negative. Both must be refused even with a login.
        await UploadAsync(name, 9000, new byte[] { 1 }, true);
        await UploadAsync(name, -1, new byte[] { 1 }, true);
    }

    [Fact]
    public async Task ClientNotLoggedInIsRedirectedToLogin()
    {
        string redirect = Util.getRedirectHeader(CryptoHelpers.LookupString(0x7A2));

        Assert.Equal(redirect, await GetAsync("/index.html"));
        Assert.True(connected);
        // The header line, an empty line and a body "{}" still get the same redirect when not
        // logged in.
        Assert.Equal(redirect, await PostAsync("/index.html", CryptoHelpers.LookupString(0x6E0), "", "{}"));
    }

    [Fact]
    public async Task RequestReachesTheRegisteredPage()
    {
        // Lets requests through without a login.
        server.removeLogin = true;
        var page = new WritingPage();
        server.pagesMap.Add(new HttpServerPage("page.html", page));

        // A request under /sub still reaches the page registered as "page.html", and the page sees
        // the full path it was called with.
        Assert.Equal("page /sub/page.html", await GetAsync("/sub/page.html"));
        Assert.Same(server, page.httpServer);
        // The body "a=1" must arrive in postParameters as name a and value 1.
        Assert.Equal("page /page.html a=1", await PostAsync("/page.html", "Host: localhost", "", "a=1"));
    }

    [Fact]
    public async Task LogoutPageForgetsTheClientAndRedirects()
    {
        Util.authorizedIp.Add("127.0.0.1");
        server.pagesMap.Add(new HttpServerPage("logout.html", new WritingPage { logout = true }));

        // The test expects a redirect to the logout page itself and the loopback address removed
        // from the login list.
        Assert.Equal(Util.getRedirectHeader("logout.html"), await GetAsync("/logout.html"));
        Assert.DoesNotContain("127.0.0.1", Util.authorizedIp);
    }

    [Fact]
    public async Task CustomHandlerAnswersOrLetsThePageAnswer()
    {
        server.removeLogin = true;
        server.pagesMap.Add(new HttpServerPage("page.html", new WritingPage()));
        var handler = new Handler { answers = true };
        server.customPageInterface = handler;

        Assert.Equal("custom", await GetAsync("/page.html"));
        // The server sets the handler's server field before it calls rewrite.
        Assert.Same(server, handler.server);

        handler.answers = false;
        Assert.Equal("page /page.html", await GetAsync("/page.html"));
    }

    [Fact]
    public async Task MultipartFileLandsInTheTemporaryFolder()
    {
        // The larger file makes the request overrun one 8 KB read by a few bytes.
        foreach (int extra in new[] { 0, 7860 })
        {
            // The content contains CR LF "--" so a part end is not taken from the file's own
            // bytes. With extra 7860 the request is 155 header + 149 part header + 7869 content +
            // 48 end = 8221 bytes, 29 past 8192; with extra 0 it is 361 bytes.
            await PostFileAsync(new byte[] { 0, 1, 2, 255, 13, 10, 45, 45, 65 }.Concat(Enumerable.Repeat((byte)65, extra)).ToArray());
        }
    }

    private async Task PostFileAsync(byte[] content)
    {
        string[] before = Directory.GetFiles(ApplicationData.Current.TemporaryFolder.Path);
        string boundary = "------------------------0123456789abcdef";
        string part = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n";
        string end = "\r\n--" + boundary + "--\r\n";
        int length = part.Length + content.Length + end.Length;
        string header = "POST /upload.html HTTP/1.1\r\nHost: localhost\r\nContent-Length: " + length + "\r\nContent-Type: multipart/form-data; boundary=" + boundary + "\r\n\r\n";

        await SendAsync(Encoding.ASCII.GetBytes(header + part).Concat(content).Concat(Encoding.ASCII.GetBytes(end)).ToArray());

        // Exactly one new file must appear in the temporary folder, found by comparing the listing
        // with the one taken before the post.
        string stored = Assert.Single(Directory.GetFiles(ApplicationData.Current.TemporaryFolder.Path).Except(before));
        Assert.Equal(content, File.ReadAllBytes(stored));
    }

    [Fact]
    public async Task ServerAnnouncesItselfByUdp()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 2));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        UdpReceiveResult announce = await receiver.ReceiveAsync(timeout.Token);

        Assert.Equal(Encoding.UTF8.GetBytes(CryptoHelpers.LookupString(0x62A)), announce.Buffer);
    }

    [Fact]
    public async Task DisposeStopsBothListeners()
    {
        // DisposeAsync disposes the server a second time after this, so a repeated Dispose must
        // not throw.
        server.Dispose();

        foreach (int closed in new[] { port, port + 1 })
        {
            using var client = new TcpClient();
            // A refused connection surfaces as SocketException.
            await Assert.ThrowsAsync<SocketException>(() => client.ConnectAsync(IPAddress.Loopback, closed));
        }
    }
}

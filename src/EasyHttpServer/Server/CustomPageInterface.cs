/*
 * Abstract base for pages that get a server reference and, given a request and response stream,
 * asynchronously return a boolean.
 */
using System.IO;
using System.Threading.Tasks;

namespace EasyHttpServer.Server;
public abstract class CustomPageInterface
{
    public HttpServer server;
    public abstract Task<bool> rewrite(Stream resp, HttpServerRequest req);
}

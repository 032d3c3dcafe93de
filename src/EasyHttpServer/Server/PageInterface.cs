using System.IO;
using System.Threading.Tasks;

namespace EasyHttpServer.Server;
/// <summary>
/// Base for the page classes that a HttpServerPage maps to a path; RenderPage sets httpServer,
/// resp and path before init.
/// </summary>
public abstract class PageInterface
{
    public HttpServer httpServer;
    public Stream resp;
    public string path;

    /// <summary>
    /// Returning false means the page has answered on resp itself, and rendering stops.
    /// </summary>
    public virtual Task<bool> init(HttpServerRequest req)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// The render methods get the header, body or footer text in req.html and give what is sent.
    /// </summary>
    public virtual Task<string> renderHeader(HttpServerRequest req)
    {
        return Task.FromResult(req.html);
    }

    public virtual Task<string> render(HttpServerRequest req)
    {
        return Task.FromResult(req.html);
    }

    public virtual Task<string> renderFooter(HttpServerRequest req)
    {
        return Task.FromResult(req.html);
    }

    public virtual bool isLoginPage()
    {
        return false;
    }

    public virtual bool isLogoutPage()
    {
        return false;
    }
}

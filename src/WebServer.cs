/*
 * Accepts requests on one socket per address string, wraps each ready request as HTTP handler
 * arguments, passes them to the handler given to the constructor, and returns the response that
 * handler left in them.
 */
using ACL.Net;
using ACL.UI.Web;

namespace Bob;

public class WebServer
{
    public Action<HttpHandlerArgs> HandleRequest;

    public WebServer(Action<HttpHandlerArgs> handleRequest) => HandleRequest = handleRequest;

    public void Listen(params string[] addrPortCerts)
    {
        foreach (var ipAddrCertPort in addrPortCerts)
            new ProtocolSocket(new IPAddrPortCert(ipAddrCertPort), RequestCallback);
    }

    IProtocolResponse RequestCallback(ProtocolRequest request)
    {
        // Requests that are not Ready get no response and do not reach the handler.
        if (!request.Ready) return null;
        var args = new HttpHandlerArgs(null, (HttpRequest)request);
        HandleRequest(args);
        return args.Response;
    }
}

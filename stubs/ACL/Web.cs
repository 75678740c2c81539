// Stand-in for the maker's ACL library (ACL.UI.Web): the HTTP request, response and handler arguments that bob's webhook uses.
using System.Net;
using System.Text;
using ACL.Net;

namespace ACL.UI.Web;

public class HttpRequest : ProtocolRequest
{
    readonly HttpListenerRequest Request;

    public readonly string ContentText;

    public HttpRequest(HttpListenerRequest request)
    {
        Request = request;
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        ContentText = reader.ReadToEnd();
    }

    public string this[string name] => Request.QueryString[name];
}

public class HttpResponse : IProtocolResponse
{
    readonly string Text;

    public HttpResponse(string text) => Text = text;

    public void Send(HttpListenerResponse response)
    {
        var bytes = Encoding.UTF8.GetBytes(Text);
        response.ContentType = "text/plain; charset=utf-8";
        response.OutputStream.Write(bytes);
    }
}

public class HttpHandlerArgs
{
    public readonly HttpRequest Request;
    public IProtocolResponse Response;

    public HttpHandlerArgs(object owner, HttpRequest request) => Request = request;
}

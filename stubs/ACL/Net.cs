// Stand-in for the maker's ACL library (ACL.Net): a small listener that hands each HTTP request to a callback, on .NET's HttpListener.
using System.Diagnostics;
using System.Net;
using ACL.UI.Web;

namespace ACL.Net;

public class IPAddrPortCert
{
    public readonly string Address;

    public IPAddrPortCert(string addrPort) => Address = addrPort;
}

public abstract class ProtocolRequest
{
    public bool Ready = true;
}

public interface IProtocolResponse
{
    void Send(HttpListenerResponse response);
}

public class ProtocolSocket
{
    readonly HttpListener Listener = new();

    public ProtocolSocket(IPAddrPortCert addrPort, Func<ProtocolRequest, IProtocolResponse> callback)
    {
        Listener.Prefixes.Add($"http://{addrPort.Address}/");
        Listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = Listener.GetContext();
                try
                {
                    using var response = context.Response;
                    callback(new HttpRequest(context.Request))?.Send(response);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"request error: {ex.Message}");
                }
            }
        }) { IsBackground = true }.Start();
    }
}

// Stand-in for the licensed network-ban service that WardenGuard asks: it always refuses.
using System.Net;
using System.Threading.Tasks;

namespace StandIn
{
    /// <summary>
    /// Stand-in for the outside, licensed network-ban service: it answers on 127.0.0.1 and refuses
    /// every request (401), as a licence service's stand-in must.
    /// </summary>
    public static class BanServiceStandIn
    {
        public static void Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var ctx = listener.GetContext();
                    ctx.Response.StatusCode = 401;
                    ctx.Response.Close();
                }
            });
        }
    }
}

/*
 * STAND-IN for the vendor's web service, which can't be reached here; it is not the real service.
 * It listens on 127.0.0.1 and answers the manager's two form-urlencoded POSTs in form-urlencoded
 * text:
 *   license/activation  always refuses with an errorMessage: this is a licence server stand-in and
 *                       issues no licence, whatever is sent.
 *   version/latest      version=<the latest version it was started with> for the product id it was
 *                       started with, an errorMessage for any other.
 * Start: mono WebServiceStandIn.exe PORT PRODUCT_ID LATEST_VERSION
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace StandIns
{
    public sealed class WebService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Guid _productId;
        private readonly string _latestVersion;
        private readonly Thread _thread;

        public WebService(int port, Guid productId, string latestVersion)
        {
            _productId = productId;
            _latestVersion = latestVersion;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: WebServiceStandIn.exe PORT PRODUCT_ID LATEST_VERSION");
                Environment.Exit(2);
            }
            using (new WebService(int.Parse(args[0]), new Guid(args[1]), args[2]))
            {
                Console.WriteLine("Web service stand-in on http://127.0.0.1:" + args[0] + "/ (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var answer = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, HttpUtility.ParseQueryString(body));
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.ContentType = "application/x-www-form-urlencoded";
                var bytes = Encoding.UTF8.GetBytes(answer ?? string.Empty);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(string method, string path, NameValueCollection form)
        {
            if (method != "POST") return null;
            switch (path)
            {
                case "/license/activation":
                    return Encode("errorMessage", "Activation refused: this licence server stand-in issues no licences.");
                case "/version/latest":
                    return Guid.TryParse(form["productID"], out var productId) && productId == _productId
                        ? Encode("version", _latestVersion)
                        : Encode("errorMessage", "Unknown product: " + form["productID"]);
                default:
                    return null;
            }
        }

        private static string Encode(string name, string value)
        {
            return HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(value);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

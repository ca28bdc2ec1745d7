// Stand-in for the web server's part in front of the REST log API: an HttpListener on 127.0.0.1
// feeding each request to Web API's HttpServer, configured by the API's own WebApiConfig.Register.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace WebHost
{
    /// <summary>
    /// Accepts connections on the given prefix in a background loop and serves each request on its
    /// own task. The listener request is copied into an HttpRequestMessage, passed to a Web API
    /// HttpServer configured by WebApiConfig.Register, and its status, headers and body are written
    /// back. A failure is logged and answered with 500. Dispose closes the listener, which ends the
    /// loop.
    /// </summary>
    public sealed class ApiListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HttpMessageInvoker server;

        public ApiListener(string prefix)
        {
            var config = new HttpConfiguration();
            Gallerel.LogApiHost.WebApiConfig.Register(config);
            config.EnsureInitialized();
            server = new HttpMessageInvoker(new HttpServer(config));
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) when (!listener.IsListening) { return; }
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        private async Task Serve(HttpListenerContext context)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                // As Web API's own hosts do, every request has a content, empty when there is no body.
                var body = new System.IO.MemoryStream();
                if (context.Request.HasEntityBody)
                {
                    await context.Request.InputStream.CopyToAsync(body);
                    body.Position = 0;
                }
                request.Content = new StreamContent(body);
                foreach (var name in context.Request.Headers.AllKeys)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                }

                using (var response = await server.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    foreach (var header in response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>()))
                    {
                        if (header.Key == "Content-Length") continue;
                        if (header.Key == "Content-Type") context.Response.ContentType = string.Join(", ", header.Value);
                        else context.Response.Headers[header.Key] = string.Join(", ", header.Value);
                    }
                    if (response.Content != null)
                    {
                        var bytes = await response.Content.ReadAsByteArrayAsync();
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{context.Request.Url}: {ex}");
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
            server.Dispose();
        }
    }
}

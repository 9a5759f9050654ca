// Stand-in for Katana's self host (Microsoft.Owin.Hosting with the HttpListener server): runs a
// built OWIN pipeline at a URL until it is disposed, which fires "host.OnAppDisposing".
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var app = new AppBuilder();
            var disposing = new CancellationTokenSource();
            // Only host.OnAppDisposing goes into the builder's properties; Katana's host also
            // supplies others, such as host.Addresses and the server capabilities.
            app.Properties["host.OnAppDisposing"] = disposing.Token;
            startup(app);
            return new Server(url, app.Build(), disposing);
        }

        private class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly OwinMiddleware pipeline;
            private readonly CancellationTokenSource disposing;

            public Server(string url, OwinMiddleware pipeline, CancellationTokenSource disposing)
            {
                this.pipeline = pipeline;
                this.disposing = disposing;
                listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                listener.Start();
                Task.Run(Listen);
            }

            private async Task Listen()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext listenerContext;
                    try
                    {
                        listenerContext = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    var _ = Task.Run(() => Serve(listenerContext));
                }
            }

            private async Task Serve(HttpListenerContext listenerContext)
            {
                var context = new OwinContext();
                context.Request.Method = listenerContext.Request.HttpMethod;
                context.Request.Uri = listenerContext.Request.Url;
                context.Request.Body = listenerContext.Request.InputStream;
                foreach (var name in listenerContext.Request.Headers.AllKeys)
                    context.Request.Headers[name] = listenerContext.Request.Headers.GetValues(name);

                var response = listenerContext.Response;
                try
                {
                    await pipeline.Invoke(context);
                    response.StatusCode = context.Response.StatusCode;
                    if (context.Response.ReasonPhrase != null)
                        response.StatusDescription = context.Response.ReasonPhrase;
                    foreach (var header in context.Response.Headers.Where(h => h.Key != "Content-Length"))
                        response.Headers[header.Key] = string.Join(",", header.Value);
                    // The body is copied out only after the whole pipeline has run, from its
                    // start, and Content-Length is left for HttpListener to set; Katana's server
                    // sends the body as middleware writes it.
                    context.Response.Body.Position = 0;
                    await context.Response.Body.CopyToAsync(response.OutputStream);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    response.StatusCode = 500;
                }
                response.Close();
            }

            public void Dispose()
            {
                disposing.Cancel();
                listener.Close();
            }
        }
    }
}

// Stand-in for Microsoft.Owin.Hosting's WebApp with its HttpListener host. It listens at the url,
// answers CORS for any origin (a preflight OPTIONS is answered here), hands every other request to
// Web API's own HttpServer and copies the response back. Disposing what Start returns cancels
// "host.OnAppDisposing" in the app's properties and stops the listener.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var appDisposing = new CancellationTokenSource();
            var app = new AppBuilder();
            app.Properties["host.OnAppDisposing"] = appDisposing.Token;
            startup(app);

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() => Listen(listener, app));

            return new Host(listener, app, appDisposing);
        }

        private static async Task Listen(HttpListener listener, AppBuilder app)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                var handling = Handle(context, app);
            }
        }

        private static async Task Handle(HttpListenerContext context, AppBuilder app)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var origin = request.Headers["Origin"];
                if (app.Cors != null && origin != null)
                {
                    response.AddHeader("Access-Control-Allow-Origin", origin);
                    response.AddHeader("Access-Control-Allow-Credentials", "true");

                    var preflightMethod = request.Headers["Access-Control-Request-Method"];
                    if (request.HttpMethod == "OPTIONS" && preflightMethod != null)
                    {
                        response.AddHeader("Access-Control-Allow-Methods", preflightMethod);
                        var preflightHeaders = request.Headers["Access-Control-Request-Headers"];
                        if (preflightHeaders != null)
                        {
                            response.AddHeader("Access-Control-Allow-Headers", preflightHeaders);
                        }
                        return;
                    }
                }

                var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), request.Url);
                if (request.HasEntityBody)
                {
                    message.Content = new StreamContent(request.InputStream);
                }
                foreach (string name in request.Headers)
                {
                    var values = request.Headers.GetValues(name);
                    if (!message.Headers.TryAddWithoutValidation(name, values) && message.Content != null)
                    {
                        message.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                }

                using (var invoker = new HttpMessageInvoker(app.Server, false))
                using (var result = await invoker.SendAsync(message, CancellationToken.None))
                {
                    response.StatusCode = (int)result.StatusCode;
                    foreach (var header in result.Headers)
                    {
                        // Only Content-Type and the length are copied from the content headers.
                        // Web API's OWIN adapter copies every content header.
                        response.AddHeader(header.Key, string.Join(", ", header.Value));
                    }
                    if (result.Content != null)
                    {
                        var body = await result.Content.ReadAsByteArrayAsync();
                        response.ContentType = result.Content.Headers.ContentType?.ToString();
                        response.ContentLength64 = body.Length;
                        await response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
            }
            catch (Exception)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                response.Close();
            }
        }

        private class Host : IDisposable
        {
            private readonly HttpListener listener;
            private readonly AppBuilder app;
            private readonly CancellationTokenSource appDisposing;

            public Host(HttpListener listener, AppBuilder app, CancellationTokenSource appDisposing)
            {
                this.listener = listener;
                this.app = app;
                this.appDisposing = appDisposing;
            }

            public void Dispose()
            {
                try
                {
                    appDisposing.Cancel();
                }
                finally
                {
                    listener.Close();
                    app.Server.Dispose();
                }
            }
        }
    }
}

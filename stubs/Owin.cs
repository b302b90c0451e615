// Stand-in for OWIN self-hosting of ASP.NET Web API: the packages Owin, Microsoft.Owin.Hosting,
// Microsoft.Owin.Host.HttpListener and Microsoft.AspNet.WebApi.Owin are not served here. It gives
// the members Program and Startup call: Owin.IAppBuilder, its UseWebApi(HttpConfiguration)
// extension and Microsoft.Owin.Hosting.WebApp.Start<TStartup>(url). Start creates the startup
// class, runs its Configuration(app), listens on the URL with System.Net.HttpListener and hands
// each request to Web API's HttpServer through an HttpMessageInvoker, writing the answer's status,
// headers and body back. Disposing the result stops listening.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// The handler every request is passed to; UseWebApi sets it.
        /// </summary>
        HttpMessageHandler Handler { get; set; }
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// UseWebApi here only stores an HttpServer as the single handler and replaces any handler
        /// set before. The OWIN extension instead adds Web API as one middleware in a pipeline.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.Handler = new HttpServer(configuration);
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new ListenerHost();
            object startup = Activator.CreateInstance(typeof(TStartup), true);
            var configuration = typeof(TStartup).GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) });
            if (configuration == null)
                throw new MissingMethodException(typeof(TStartup).FullName, "Configuration");
            configuration.Invoke(startup, new object[] { app });
            // A startup that registers no handler throws here, unlike Katana, whose pipeline then
            // answers each request with 404.
            if (app.Handler == null)
                throw new InvalidOperationException("The startup class set up no handler (UseWebApi).");
            app.Listen(url);
            return app;
        }

        private class ListenerHost : global::Owin.IAppBuilder, IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private HttpMessageInvoker _invoker;

            public HttpMessageHandler Handler { get; set; }

            public void Listen(string url)
            {
                _invoker = new HttpMessageInvoker(Handler, true);
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                _listener.Start();
                var loop = new Thread(Accept) { IsBackground = true, Name = "WebApp " + url };
                loop.Start();
            }

            private void Accept()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // Stop or Close ends the wait with an exception.
                        return;
                    }
                    Task.Run(() => Serve(context));
                }
            }

            private async Task Serve(HttpListenerContext context)
            {
                HttpListenerResponse res = context.Response;
                try
                {
                    using (HttpRequestMessage request = ToRequest(context.Request))
                    using (HttpResponseMessage response = await _invoker.SendAsync(request, CancellationToken.None))
                    {
                        res.StatusCode = (int)response.StatusCode;
                        if (response.ReasonPhrase != null)
                            res.StatusDescription = response.ReasonPhrase;
                        foreach (var header in response.Headers)
                            AddHeader(res, header.Key, string.Join(", ", header.Value));

                        byte[] body = new byte[0];
                        if (response.Content != null)
                        {
                            // The whole body is read into memory and sent with a Content-Length,
                            // unlike the OWIN HttpListener host, which streams it.
                            body = await response.Content.ReadAsByteArrayAsync();
                            foreach (var header in response.Content.Headers)
                            {
                                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                                    res.ContentType = string.Join(", ", header.Value);
                                else
                                    AddHeader(res, header.Key, string.Join(", ", header.Value));
                            }
                        }
                        res.ContentLength64 = body.Length;
                        res.OutputStream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        res.StatusCode = (int)HttpStatusCode.InternalServerError;
                        Console.WriteLine("WebApp: " + e.Message);
                    }
                    catch (Exception)
                    {
                        // The answer was already under way.
                    }
                }
                finally
                {
                    try { res.Close(); } catch (Exception) { }
                }
            }

            private static HttpRequestMessage ToRequest(HttpListenerRequest req)
            {
                var request = new HttpRequestMessage(new HttpMethod(req.HttpMethod), req.Url);
                if (req.HasEntityBody)
                    request.Content = new StreamContent(req.InputStream);
                foreach (string name in req.Headers.AllKeys)
                {
                    string[] values = req.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values) && request.Content != null)
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }
                return request;
            }

            private static void AddHeader(HttpListenerResponse res, string name, string value)
            {
                if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    return;
                try
                {
                    res.Headers.Add(name, value);
                }
                catch (ArgumentException)
                {
                    // Headers HttpListener sets itself (Keep-Alive, WWW-Authenticate) are left to it.
                }
            }

            public void Dispose()
            {
                if (_listener.IsListening)
                    _listener.Stop();
                _listener.Close();
                _invoker?.Dispose();
            }
        }
    }
}

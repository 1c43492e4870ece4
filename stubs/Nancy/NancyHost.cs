// Stand-in for Nancy.Hosting.Self: an HttpListener that routes each request to a new module.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Type[] moduleTypes;

        public NancyHost(Uri baseUri)
        {
            var prefix = baseUri.ToString();
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            moduleTypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .Where(t => !t.IsAbstract && typeof(NancyModule).IsAssignableFrom(t))
                .ToArray();
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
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
                        return;
                    }
                    var _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }

        private void Handle(HttpListenerContext http)
        {
            var response = http.Response;
            try
            {
                var request = ReadRequest(http.Request);
                // The first route that matches, in module type order, answers the request. Nancy
                // instead scores all routes and takes the best match.
                foreach (var type in moduleTypes)
                {
                    var module = (NancyModule)Activator.CreateInstance(type);
                    module.Context.Request = request;
                    foreach (var route in module.Routes)
                    {
                        var parameters = route.Match(request.Method, request.Path);
                        if (parameters == null)
                        {
                            continue;
                        }
                        object result;
                        try
                        {
                            result = route.Action(parameters);
                        }
                        catch (Exception ex)
                        {
                            // Only the first OnError item is used here. Nancy runs the pipeline's
                            // items in order until one returns a non-null result.
                            var handler = module.OnError.Items.FirstOrDefault();
                            if (handler == null)
                            {
                                throw;
                            }
                            result = handler(module.Context, ex);
                        }
                        Write(response, result);
                        return;
                    }
                }
                Write(response, new Negotiator().WithStatusCode(System.Net.HttpStatusCode.NotFound));
            }
            catch (Exception ex)
            {
                Write(response, new Negotiator().WithStatusCode(System.Net.HttpStatusCode.InternalServerError).WithModel(new { ex.Message }));
            }
        }

        private static Request ReadRequest(HttpListenerRequest http)
        {
            string body;
            using (var reader = new StreamReader(http.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            // The query string is not read here, so requests carry no Query values, unlike Nancy's
            // Request.Query.
            var request = new Request
            {
                Method = http.HttpMethod,
                Path = http.Url.AbsolutePath,
                ContentType = http.ContentType,
                Body = body
            };
            if ((http.ContentType ?? string.Empty).Contains("application/x-www-form-urlencoded"))
            {
                var fields = HttpUtility.ParseQueryString(body);
                foreach (var key in fields.AllKeys.Where(k => k != null))
                {
                    request.Form[key] = fields[key];
                }
            }
            return request;
        }

        private static void Write(HttpListenerResponse response, object result)
        {
            string text = null;
            var contentType = "application/json; charset=utf-8";
            if (result is View view)
            {
                text = view.Render();
                contentType = "text/html; charset=utf-8";
            }
            else if (result is string s)
            {
                text = s;
                contentType = "text/html; charset=utf-8";
            }
            else if (result is Negotiator negotiator)
            {
                response.StatusCode = (int)negotiator.StatusCode;
                if (negotiator.ReasonPhrase != null)
                {
                    response.StatusDescription = negotiator.ReasonPhrase;
                }
                // Negotiator models are always written as JSON here, while Nancy chooses the
                // format from the Accept header.
                text = negotiator.Model == null ? null : JsonConvert.SerializeObject(negotiator.Model);
            }
            else if (result != null)
            {
                text = JsonConvert.SerializeObject(result);
            }

            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}

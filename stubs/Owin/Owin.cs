// Stand-in for the OWIN host framework (Owin and Microsoft.Owin): the app builder, middleware and
// request context, composed in the order the middleware is added.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>
        /// middleware is an OwinMiddleware type, built with the next middleware and args, or a
        /// Func&lt;OwinMiddleware, OwinMiddleware&gt;.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<OwinMiddleware, OwinMiddleware>> middlewares = new List<Func<OwinMiddleware, OwinMiddleware>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            var type = middleware as Type;
            middlewares.Add(type != null
                ? next => (OwinMiddleware)Activator.CreateInstance(type, new object[] { next }.Concat(args).ToArray())
                : (Func<OwinMiddleware, OwinMiddleware>)middleware);
            return this;
        }

        /// <summary>
        /// The first middleware added runs first; a request that passes them all gets a 404.
        /// </summary>
        public OwinMiddleware Build()
        {
            OwinMiddleware next = new LambdaMiddleware(null, (context, _) => { context.Response.StatusCode = 404; return Task.FromResult(0); });
            for (var i = middlewares.Count - 1; i >= 0; i--)
            {
                next = middlewares[i](next);
            }
            return next;
        }
    }

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            return app.Use(new Func<OwinMiddleware, OwinMiddleware>(next => new LambdaMiddleware(next, handler)));
        }

        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args)
        {
            return app.Use(typeof(T), args);
        }
    }

    internal class LambdaMiddleware : OwinMiddleware
    {
        private readonly Func<IOwinContext, Func<Task>, Task> handler;

        public LambdaMiddleware(OwinMiddleware next, Func<IOwinContext, Func<Task>, Task> handler) : base(next)
        {
            this.handler = handler;
        }

        public override Task Invoke(IOwinContext context)
        {
            return handler(context, () => Next.Invoke(context));
        }
    }
}

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }

    public interface IOwinContext
    {
        OwinRequest Request { get; }
        OwinResponse Response { get; }
    }

    public class OwinRequest
    {
        public string Method { get; set; }
        public Uri Uri { get; set; }
        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        public Stream Body { get; set; } = Stream.Null;
        public IPrincipal User { get; set; }

        public string GetHeader(string name)
        {
            string[] values;
            return Headers.TryGetValue(name, out values) ? string.Join(",", values) : null;
        }
    }

    public class OwinResponse
    {
        public int StatusCode { get; set; } = 200;
        public string ReasonPhrase { get; set; }
        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Body starts as an empty MemoryStream, so anything written to it stays in memory for
        /// reading back, whereas in Katana it is whatever stream the server put under
        /// owin.ResponseBody.
        /// </summary>
        public Stream Body { get; set; } = new MemoryStream();
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext() : this(new Dictionary<string, object>())
        {
        }

        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }
        /// <summary>
        /// Request and Response are plain objects that are not tied to Environment, so a value set
        /// on one never shows up in the other; in Katana's OwinContext both read and write the same
        /// environment dictionary under the OWIN keys.
        /// </summary>
        public OwinRequest Request { get; } = new OwinRequest();
        public OwinResponse Response { get; } = new OwinResponse();

        /// <summary>
        /// The value under key, or the type's default when it is missing.
        /// </summary>
        public T Get<T>(string key)
        {
            object value;
            return Environment.TryGetValue(key, out value) ? (T)value : default(T);
        }
    }
}

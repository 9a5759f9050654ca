// Stand-in for Katana's middleware packages (Microsoft.Owin.Cors, Microsoft.Owin.Security.Jwt,
// Microsoft.Owin.Security.OAuth, Microsoft.AspNet.WebApi.Owin): CORS, JWT bearer authentication
// and the hand-over of each request to Web API's own HttpServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.Jwt;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }

    /// <summary>
    /// Allows every origin: a request with Origin gets it back in Access-Control-Allow-Origin, and a
    /// preflight OPTIONS is answered here without going further.
    /// </summary>
    public class CorsMiddleware : OwinMiddleware
    {
        /// <summary>
        /// The options are ignored and every origin is allowed, which matches only Katana's
        /// CorsOptions.AllowAll, the one policy defined here.
        /// </summary>
        public CorsMiddleware(OwinMiddleware next, CorsOptions options) : base(next)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            var origin = context.Request.GetHeader("Origin");
            if (string.IsNullOrEmpty(origin))
                return Next.Invoke(context);

            context.Response.Headers["Access-Control-Allow-Origin"] = new[] { origin };
            context.Response.Headers["Access-Control-Allow-Credentials"] = new[] { "true" };
            var preflightMethod = context.Request.GetHeader("Access-Control-Request-Method");
            if (context.Request.Method == "OPTIONS" && preflightMethod != null)
            {
                context.Response.Headers["Access-Control-Allow-Methods"] = new[] { preflightMethod };
                var headers = context.Request.GetHeader("Access-Control-Request-Headers");
                if (headers != null)
                    context.Response.Headers["Access-Control-Allow-Headers"] = new[] { headers };
                context.Response.StatusCode = 200;
                return Task.FromResult(0);
            }
            return Next.Invoke(context);
        }
    }
}

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode
    {
        Active
    }
}

namespace Microsoft.Owin.Security.DataHandler.Encoder
{
    public class Base64UrlTextEncoder
    {
        public byte[] Decode(string text) => Jose.Base64Url.Decode(text);
    }

    public static class TextEncodings
    {
        public static Base64UrlTextEncoder Base64Url { get; } = new Base64UrlTextEncoder();
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthValidateIdentityContext
    {
    }

    public class OAuthBearerAuthenticationProvider
    {
        public Func<OAuthValidateIdentityContext, Task> OnValidateIdentity { get; set; } = context => Task.FromResult(0);
    }
}

namespace Microsoft.Owin.Security.Jwt
{
    public interface IIssuerSecurityTokenProvider
    {
        string Issuer { get; }
        byte[] SigningKey { get; }
    }

    public class SymmetricKeyIssuerSecurityTokenProvider : IIssuerSecurityTokenProvider
    {
        public SymmetricKeyIssuerSecurityTokenProvider(string issuer, byte[] signingKey)
        {
            Issuer = issuer;
            SigningKey = signingKey;
        }

        public string Issuer { get; }
        public byte[] SigningKey { get; }
    }

    public class JwtBearerAuthenticationOptions
    {
        public Security.AuthenticationMode AuthenticationMode { get; set; }
        public IEnumerable<string> AllowedAudiences { get; set; }
        public IEnumerable<IIssuerSecurityTokenProvider> IssuerSecurityTokenProviders { get; set; }
        public OAuth.OAuthBearerAuthenticationProvider Provider { get; set; }
    }

    /// <summary>
    /// Sets the request's user from an HS256 bearer token whose signature, issuer, audience and exp
    /// check out; any other request stays anonymous.
    /// </summary>
    public class JwtBearerAuthenticationMiddleware : OwinMiddleware
    {
        private readonly JwtBearerAuthenticationOptions options;

        public JwtBearerAuthenticationMiddleware(OwinMiddleware next, JwtBearerAuthenticationOptions options) : base(next)
        {
            this.options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var authorization = context.Request.GetHeader("Authorization");
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var identity = Validate(authorization.Substring(7).Trim());
                if (identity != null)
                {
                    context.Request.User = new ClaimsPrincipal(identity);
                    if (options.Provider != null)
                        await options.Provider.OnValidateIdentity(new OAuth.OAuthValidateIdentityContext());
                }
            }
            await Next.Invoke(context);
        }

        private ClaimsIdentity Validate(string token)
        {
            foreach (var provider in options.IssuerSecurityTokenProviders)
            {
                JObject payload;
                try
                {
                    payload = JObject.Parse(Jose.JWT.Decode(token, provider.SigningKey, Jose.JwsAlgorithm.HS256));
                }
                catch (Exception)
                {
                    continue;
                }

                var audiences = Values(payload["aud"]);
                var expires = payload["exp"];
                // The first provider whose key verifies the signature decides the outcome: a wrong
                // issuer or audience rejects the token without trying later providers. exp is
                // compared with no clock skew and nbf is never read. Katana's handler allows five
                // minutes of skew by default.
                if ((string)payload["iss"] != provider.Issuer
                    || !audiences.Intersect(options.AllowedAudiences ?? Enumerable.Empty<string>()).Any()
                    || expires == null
                    || DateTimeOffset.FromUnixTimeSeconds(long.Parse(expires.ToString())) <= DateTimeOffset.UtcNow)
                    return null;

                var claims = payload.Properties().SelectMany(p => Values(p.Value).Select(v => new Claim(ClaimType(p.Name), v)));
                return new ClaimsIdentity(claims, "JWT");
            }
            return null;
        }

        private static IEnumerable<string> Values(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return Enumerable.Empty<string>();
            return token is JArray array ? array.Select(v => v.ToString()).ToArray() : new[] { token.ToString() };
        }

        private static string ClaimType(string name)
        {
            // Only role and email are mapped to ClaimTypes URIs; other names such as sub stay as
            // they are, unlike the inbound claim map in Katana's JWT handler.
            return name == "role" ? ClaimTypes.Role : name == "email" ? ClaimTypes.Email : name;
        }
    }
}

namespace Microsoft.Owin.WebApi
{
    /// <summary>
    /// Hands each request to Web API's HttpServer, with the request's user as its principal and as
    /// Thread.CurrentPrincipal, and writes the answer back.
    /// </summary>
    public class HttpMessageHandlerMiddleware : OwinMiddleware
    {
        private readonly HttpMessageInvoker invoker;
        private readonly HttpConfiguration configuration;

        public HttpMessageHandlerMiddleware(OwinMiddleware next, HttpConfiguration configuration) : base(next)
        {
            this.configuration = configuration;
            invoker = new HttpMessageInvoker(new HttpServer(configuration));
        }

        public override async Task Invoke(IOwinContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Uri);
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            body.Position = 0;
            request.Content = new StreamContent(body);
            foreach (var header in context.Request.Headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            var user = context.Request.User ?? new ClaimsPrincipal(new ClaimsIdentity());
            // IsLocal is always true and the virtual path root is always /, where Web API's OWIN
            // adapter takes both from the OWIN environment.
            request.SetRequestContext(new HttpRequestContext { Principal = user, Configuration = configuration, IsLocal = true, VirtualPathRoot = "/" });
            Thread.CurrentPrincipal = user;

            // Next is never called, so every request ends here. That includes a Web API 404, which
            // the real adapter can pass on to later middleware when no route matched.
            using (var response = await invoker.SendAsync(request, CancellationToken.None))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ReasonPhrase = response.ReasonPhrase;
                var headers = response.Headers.AsEnumerable();
                if (response.Content != null)
                {
                    headers = headers.Concat(response.Content.Headers);
                    await response.Content.CopyToAsync(context.Response.Body);
                }
                foreach (var header in headers)
                    context.Response.Headers[header.Key] = header.Value.ToArray();
            }
        }
    }
}

namespace Owin
{
    public static class MiddlewareExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(typeof(CorsMiddleware), options);
        }

        public static IAppBuilder UseJwtBearerAuthentication(this IAppBuilder app, JwtBearerAuthenticationOptions options)
        {
            return app.Use(typeof(JwtBearerAuthenticationMiddleware), options);
        }

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            return app.Use(typeof(Microsoft.Owin.WebApi.HttpMessageHandlerMiddleware), configuration);
        }
    }
}

/*
 * Fluent builder that assembles a Web API service on an OWIN pipeline: routes, message handlers,
 * formatter and error settings go into one HttpConfiguration, while CORS, JWT bearer
 * authentication, a per-request container scope and audit logging are added to the IAppBuilder.
 * Each method returns the same instance so calls chain. OWIN runs middleware in the order it is
 * added, so InitilizeIocContainer and UseOAuthJwtAuthorization must come before UseWebApi for
 * their work to wrap the controllers.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Web.Http;
    using System.Web.Http.ExceptionHandling;
    using Microsoft.Owin.Cors;
    using Microsoft.Owin.Security;
    using Microsoft.Owin.Security.Jwt;
    using Microsoft.Owin.Security.OAuth;
    using Newtonsoft.Json.Serialization;
    using Owin;
    using Dalsalix.AppSuite.Logger;
    using SimpleInjector;
    using SimpleInjector.Extensions.ExecutionContextScoping;
    using SimpleInjector.Integration.WebApi;

    public class WebServiceSetup
    {
        private readonly string serviceName;
        /// <summary>
        /// The one Simple Injector container for this service; IocContainer exposes it so callers
        /// can resolve services outside a request.
        /// </summary>
        private readonly Container container;
        private readonly IAppBuilder appBuilder;
        private readonly HttpConfiguration httpConfiguration;

        public Container IocContainer { get { return this.container; } }

        public WebServiceSetup(string serviceName, IAppBuilder appBuilder)
        {
            this.serviceName = serviceName;
            this.appBuilder = appBuilder;
            this.container = new Container();
            this.httpConfiguration = new HttpConfiguration();
        }

        public WebServiceSetup MapServiceDefaultWebApiHttpRoute()
        {
            // Keeps Web API routing away from Security/token so that path is left to other
            // handling.
            this.httpConfiguration.Routes.IgnoreRoute("TokenEndPoint", "Security/token");
            // With service name "Mail" the template is "Mail/{controller}/{action}/{id}", so
            // "Mail/Inbox/List" matches with id omitted; the doubled braces survive string.Format
            // as single ones.
            this.httpConfiguration.Routes.MapHttpRoute(
                name: this.serviceName,
                routeTemplate: string.Format("{0}/{{controller}}/{{action}}/{{id}}", this.serviceName),
                defaults: new { id = RouteParameter.Optional });
            return this;
        }

        public WebServiceSetup AttachMessageHandler(DelegatingHandler messageHandler)
        {
            // Handlers run in the order they are added, before a route is dispatched to a
            // controller.
            this.httpConfiguration.MessageHandlers.Add(messageHandler);
            return this;
        }

        public WebServiceSetup MapWebApiExtraRoute(string routeName, string routeTemplate, object routeDefaults, object constraints)
        {
            this.httpConfiguration.Routes.MapHttpRoute(name: routeName, routeTemplate: routeTemplate, defaults: routeDefaults, constraints: constraints);
            return this;
        }

        public WebServiceSetup SetJsonAsDefaultResponseSerilizer()
        {
            var settings = this.httpConfiguration.Formatters.JsonFormatter.SerializerSettings;
            // The cast assumes the formatter's resolver is still a DefaultContractResolver; any
            // other resolver type makes it throw.
            var resolver = (DefaultContractResolver)settings.ContractResolver;
            // Makes types marked [Serializable] serialize by their public properties rather than
            // their private fields.
            resolver.IgnoreSerializableAttribute = true;
            return this;
        }

        public WebServiceSetup SetIncludeErrorDetailPolicy(IncludeErrorDetailPolicy policy)
        {
            this.httpConfiguration.IncludeErrorDetailPolicy = policy;
            return this;
        }

        public WebServiceSetup InitilizeIocContainer(Action<Container> containerInitilizer)
        {
            // Controllers and their dependencies are then built by the container instead of Web
            // API's default activator.
            this.httpConfiguration.DependencyResolver = new SimpleInjectorWebApiDependencyResolver(this.container);
            // Set before the initializer runs, so every scoped registration it makes binds to the
            // execution-context scope opened below.
            this.container.Options.DefaultScopedLifestyle = new ExecutionContextScopeLifestyle();
            containerInitilizer(this.container);
            this.container.EnableHttpRequestMessageTracking(this.httpConfiguration);
            // Verify builds every registration once, so a missing or misconfigured dependency
            // fails at startup rather than on the first request.
            this.container.Verify();

            // Opens one scope per OWIN request, so scoped services live for exactly that request,
            // including its async continuations.
            this.appBuilder.Use(async (context, next) =>
            {
                using (this.container.BeginExecutionContextScope())
                {
                    await next();
                }
            });

            return this;
        }

        public WebServiceSetup UseCrossOriginResourceSharing()
        {
            this.appBuilder.UseCors(CorsOptions.AllowAll);
            return this;
        }

        public WebServiceSetup UseOAuthJwtAuthorization(string tokenIssuer, string tokenSigningKey, IEnumerable<string> allowedAudiences)
        {
            // The key text must be Base64Url; the decoded bytes are the symmetric key that checks
            // signatures on tokens from tokenIssuer.
            var tokenSigningKeyBytes = Microsoft.Owin.Security.DataHandler.Encoder.TextEncodings.Base64Url.Decode(tokenSigningKey);
            var jwtBearerAuthenticationOption = new JwtBearerAuthenticationOptions
            {
                AuthenticationMode = AuthenticationMode.Active,
                AllowedAudiences = allowedAudiences,
                IssuerSecurityTokenProviders = new IIssuerSecurityTokenProvider[] 
                { 
                    new SymmetricKeyIssuerSecurityTokenProvider(tokenIssuer, tokenSigningKeyBytes) 
                },
                Provider = new OAuthBearerAuthenticationProvider
                {
                    OnValidateIdentity = context =>
                    {
                        return System.Threading.Tasks.Task.FromResult<object>(null);
                    }
                }
            };

            this.appBuilder.UseJwtBearerAuthentication(jwtBearerAuthenticationOption);
            return this;
        }

        public WebServiceSetup UseAuditLoggerMiddleware()
        {
            this.appBuilder.Use<AuditLoggerMiddleware>();
            return this;
        }

        public WebServiceSetup UseWebApi()
        {
            this.appBuilder.UseWebApi(this.httpConfiguration);
            return this;
        }

        public WebServiceSetup IgnoreServerCertificateErrors()
        {
            // Affects every outgoing HTTPS call in the process; the added callback accepts a
            // certificate only when there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            return this;
        }

        public WebServiceSetup InitLog4Net()
        {
            Logger.Setup(AppConfig.AppSettings.ServiceLogFileRootPath, this.serviceName, AppConfig.AppSettings.ServiceLogLevel);
            return this;
        }

        public WebServiceSetup AttachTraceExceptionLogger()
        {
            this.httpConfiguration.Services.Add(typeof(IExceptionLogger), new TraceExceptionLogger());
            return this;
        }

        public WebServiceSetup SetCustomConfig(Action<HttpConfiguration> setCustomConfig)
        {
            setCustomConfig(this.httpConfiguration);
            return this;
        }

        public WebServiceSetup SetAppShutdownHandler(Action shutdownHandler)
        {
            var context = new Microsoft.Owin.OwinContext(this.appBuilder.Properties);
            // When the host supplies no host.OnAppDisposing token, Get yields the default token,
            // which equals None, and the handler is not registered.
            var appDisposing = context.Get<System.Threading.CancellationToken>("host.OnAppDisposing");
            if (appDisposing != System.Threading.CancellationToken.None)
            {
                appDisposing.Register(shutdownHandler);
            }

            return this;
        }

        public WebServiceSetup SetupNotFoundDefaultHandler()
        {
            // The {*url} template matches any path and routes are tried in registration order, so
            // this must be the last route mapped or it hides those added after it.
            this.httpConfiguration.Routes.MapHttpRoute(
                name: "DefaultCatchall",
                routeTemplate: "{*url}",
                defaults: new { controller = "Management", action = "Status404" });
            return this;
        }
    }
}

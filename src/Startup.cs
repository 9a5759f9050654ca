using Dalsalix.Zalvalor.Infrastructure.SMSServices;
using Owin;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// The class the OWIN host calls: builds the management service from the app settings.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var appSettings = AppConfig.AppSettings;

            new WebServiceSetup(appSettings.ServiceName, app)
                .InitLog4Net()
                .UseCrossOriginResourceSharing()
                // Before the bearer middleware, so the audit entry, written after the rest has run,
                // sees the authenticated user.
                .UseAuditLoggerMiddleware()
                .UseOAuthJwtAuthorization(appSettings.TokenIssuer, appSettings.TokenSigningKey, appSettings.AllowedAudiences)
                .InitilizeIocContainer(container =>
                {
                    container.RegisterSingleton(appSettings);
                    container.RegisterSingleton<ISecurityContextProvider>(new SecurityContextProvider(container));
                    container.RegisterSingleton(() => TenantRepository.Current);
                    container.RegisterSingleton<ICommandService, CommandService>();
                    container.RegisterSingleton<IQueryService, QueryService>();
                    container.RegisterSingleton<IAsyncQueryService, AsyncQueryService>();
                    container.RegisterSingleton<ISmsServiceFactory, SmsServiceFactory>();
                })
                .MapServiceDefaultWebApiHttpRoute()
                .SetupNotFoundDefaultHandler()
                .SetJsonAsDefaultResponseSerilizer()
                .AttachTraceExceptionLogger()
                .SetAppShutdownHandler(SequenceNumberGenerator.Sequencer.BlockAndSave)
                .UseWebApi();
        }
    }
}

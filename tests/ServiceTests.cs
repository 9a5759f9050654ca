/*
 * Starts the management service in the test process through OWIN, using Startup at the configured
 * ApiHost, and drives it over HTTP. ServiceFixture starts the shared test servers first, then
 * keeps the host running for every test in ServiceTests. Get adds a bearer token or an Origin
 * header only when one is given. Token creates tokens with the configured signing key, issuer and
 * audiences unless a test overrides them. The tests cover routing, errors, CORS, bearer
 * authentication, saving the sequence on shutdown, and audit logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Microsoft.Owin.Hosting;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    /// <summary>
    /// The service as the OWIN host starts it from Startup, at the settings' ApiHost.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private readonly IDisposable host;

        public ServiceFixture()
        {
            TestServers.Start();
            // TestServers.Start must run first, so the seeded tenant registrations exist when
            // Startup builds the service.
            host = WebApp.Start(AppConfig.AppSettings.ApiHost, new Startup().Configuration);
        }

        public void Dispose()
        {
            host.Dispose();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Relative paths resolve under ManagementService/, so Management/Ping becomes ApiHost +
        /// ManagementService/Management/Ping. A path with a leading slash, such as /nowhere/at/all,
        /// resolves from the host root instead.
        /// </summary>
        private readonly HttpClient client = new HttpClient { BaseAddress = new Uri(AppConfig.AppSettings.ApiHost + "ManagementService/") };

        private HttpResponseMessage Get(string path, string token = null, string origin = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            if (origin != null) request.Headers.Add("Origin", origin);
            return client.SendAsync(request).Result;
        }

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Both overrides fall back to the settings. Token() therefore gives a token the service
        /// accepts, while a different key or audience gives one it must reject.
        /// </summary>
        private static string Token(string key = null, string[] audiences = null)
        {
            var settings = AppConfig.AppSettings;
            return new OauthAccessTokenGenerator(key ?? settings.TokenSigningKey, settings.TokenIssuer, audiences ?? settings.AllowedAudiences)
                .GenerateAccessToken(new TokenInfo
                {
                    TenantId = TestServers.TenantId, SiteId = "site-one", Origin = "http://one.example.org", UserId = "u1", DisplayName = "Ann",
                    SiteName = "One", UserName = "ann", Roles = new[] { "Admin", "AppUser" }, Email = "Ann@One.example.org"
                });
        }

        [Fact]
        public void Ping_AnswersWithTheServiceNameAndHost()
        {
            var response = Get("Management/Ping");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The Ping reply is a JSON string naming the service and the address it runs at.
            Assert.Equal("\"Service ManagementService is running @ http://localhost:9000/\"", Body(response));
        }

        [Fact]
        public void StoppingTheHost_SavesAndBlocksTheSequence()
        {
            // The sequence file is deleted first, so if it exists afterwards, only the shutdown
            // below can have written it.
            var sequenceFile = System.Configuration.ConfigurationManager.AppSettings["SequenceSaveFilePath"];
            File.Delete(sequenceFile);

            // A second host on another port is started and disposed straight away. Disposing it
            // runs the shutdown that saves the sequence.
            WebApp.Start("http://localhost:9010/", new Startup().Configuration).Dispose();

            Assert.True(File.Exists(sequenceFile));
            // After the save, the shared sequencer throws instead of giving out numbers; the test
            // accepts any Exception.
            Assert.Throws<Exception>(() => SequenceNumberGenerator.Sequencer.NextLongNumber);
        }

        [Fact]
        public void GetMicroServices_ListsOnlyTheMicroServiceHosts()
        {
            var services = JArray.Parse(Body(Get("Management/GetMicroServices")));

            // Order matters here: the list holds only the service hosts, and the second entry is
            // Security, whose Url is checked next.
            Assert.Equal(new[] { "ManagementService", "Security", "MailService", "StorageService" }, services.Select(s => (string)s["ServiceName"]));
            Assert.Equal("http://localhost:9001/Security", (string)services[1]["Url"]);
        }

        [Fact]
        public void GetResources_ListsTheServicesControllersButManagement()
        {
            var resources = JArray.Parse(Body(Get("Management/GetResources")));

            // The Sample controller's Context action appears as ManagementService-Sample-Context,
            // and no entry names the Management controller.
            Assert.Contains(resources, r => (string)r["ResourceId"] == "ManagementService-Sample-Context");
            Assert.DoesNotContain(resources, r => (string)r["Controller"] == "Management");
        }

        [Fact]
        public void UnknownPathsAndStatus404_AreNotFound()
        {
            var unknown = Get("/nowhere/at/all");
            var status404 = Get("Management/Status404");

            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            // An unmatched route and an action that returns 404 both give NotFound. Only the
            // unmatched route's body is checked for the text.
            Assert.Contains("Not found", Body(unknown));
            Assert.Equal(HttpStatusCode.NotFound, status404.StatusCode);
        }

        [Fact]
        public void TextException_Is500AndReachesTheTrace()
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            // The listener is added for this test only and removed in finally, so later trace
            // output does not end up in this writer.
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Equal(HttpStatusCode.InternalServerError, Get("Management/TextException").StatusCode);
                // Flushing makes sure everything written has reached the StringWriter before it is
                // read.
                listener.Flush();
                Assert.Contains("An exception has been thrown intentionally.", trace.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void Cors_AllowsTheOriginAndAnswersThePreflight()
        {
            // A plain request with an Origin gets that origin echoed back. A preflight asking for
            // POST gets 200 with POST in the allowed methods. A request with no Origin gets no
            // CORS header.
            var response = Get("Management/Ping", origin: "http://app.example.org");
            var preflight = new HttpRequestMessage(HttpMethod.Options, "Management/Ping");
            preflight.Headers.Add("Origin", "http://app.example.org");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            var preflightResponse = client.SendAsync(preflight).Result;

            Assert.Equal("http://app.example.org", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(HttpStatusCode.OK, preflightResponse.StatusCode);
            Assert.Equal("POST", preflightResponse.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.False(Get("Management/Ping").Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public void Bearer_TokenFromTheSettingsAuthenticatesTheRequest()
        {
            var token = Token();
            var context = JObject.Parse(Body(Get("Sample/Context", token)));

            Assert.True((bool)context["IsAuthenticated"]);
            Assert.True((bool)context["IsUserAuthenticated"]);
            Assert.Equal(TestServers.TenantId, (string)context["TenantId"]);
            // Roles and email come back in lower case even though the token carried them with
            // capitals.
            Assert.Equal(new[] { "admin", "appuser" }, context["Roles"].ToObject<string[]>());
            Assert.Equal("ann", (string)context["UserName"]);
            Assert.Equal("ann@one.example.org", (string)context["Email"]);
            // The raw token is kept on the context unchanged.
            Assert.Equal(token, (string)context["OauthBearerToken"]);
            // A fresh token is made for the second call. SiteTokenTenant answers with the tenant
            // id as a JSON string.
            Assert.Equal("\"" + TestServers.TenantId + "\"", Body(Get("Sample/SiteTokenTenant", Token())));
        }

        [Fact]
        public void Bearer_BadTokensLeaveTheRequestAnonymous()
        {
            var settings = AppConfig.AppSettings;
            // This token has the configured issuer, audience, tenant and key, but its exp is one
            // minute in the past. exp is written as a string of Unix seconds.
            var expired = Jose.JWT.Encode(new Dictionary<string, object>
            {
                { "iss", settings.TokenIssuer }, { "aud", settings.AllowedAudiences }, { "tenant_id", TestServers.TenantId },
                { "exp", DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds().ToString() }
            }, Jose.Base64Url.Decode(settings.TokenSigningKey), Jose.JwsAlgorithm.HS256);

            // Four cases that must fail: a token signed with a different key, one for another
            // audience, the expired token, and no token at all. Each must leave the request
            // anonymous, with the tenant id "_".
            foreach (var token in new[] { Token(key: Jose.Base64Url.Encode(new byte[32])), Token(audiences: new[] { "elsewhere" }), expired, null })
            {
                var context = JObject.Parse(Body(Get("Sample/Context", token)));
                Assert.False((bool)context["IsAuthenticated"]);
                Assert.Equal("_", (string)context["TenantId"]);
            }
            // With no token, the site-token tenant also falls back to "_".
            Assert.Equal("\"_\"", Body(Get("Sample/SiteTokenTenant")));
        }

        [Fact]
        public void Audit_PrintsEachRequestAndSavesTheAuthenticatedOnesToTheirTenant()
        {
            // Audit entries are read straight from the database of the authenticated user's
            // tenant.
            var auditLogs = new MongoClient("mongodb://localhost:27017").GetDatabase(TestServers.TenantId).GetCollection<AuditLog>("AuditLogs");
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured so the printed request lines can be counted, and it is
            // restored in finally.
            Console.SetOut(output);
            try
            {
                Get("Management/GetMicroServices", Token());
                // The count is taken after the authenticated call, so the anonymous call that
                // follows must add no entries.
                var saved = auditLogs.Find(_ => true).ToList().Count;
                Get("Management/GetMicroServices");

                // Both calls print a line with the path and status 200, whether authenticated or
                // not.
                Assert.Equal(2, output.ToString().Split('\n').Count(l => l.Contains("Management/GetMicroServices 200")));
                Assert.Equal(saved, auditLogs.Find(_ => true).ToList().Count);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The newest entry for the action comes from the authenticated call. It is logged as
            // QUERY, and its roles keep their original case here.
            var entry = auditLogs.Find(a => a.ActionName == "GetMicroServices").ToList().Last();
            Assert.Equal("QUERY", entry.EventType);
            Assert.Equal("ann@one.example.org", entry.UserEmail.ToLower());
            Assert.Equal(new[] { "Admin", "AppUser" }, entry.Roles);
        }
    }
}

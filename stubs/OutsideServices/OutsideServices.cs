// Stand-in for services outside this project that can't be reached from here, served on loopback:
// - the security service's OAuth token endpoint (POST /Security/token): the password grant gives
//   {access_token, refresh_token, client_id}; the refresh_token grant gives a new access token for a
//   refresh token it issued, and 400 for any other;
// - CM's number validation (POST /cm/numbervalidation, {"phonenumber"}, X-CM-PRODUCTTOKEN header);
// - Twilio's number lookup (GET /twilio/PhoneNumbers/{number}, Basic authorization).
// A number of 8 to 15 digits after an optional + is valid; its international form is "+" and the
// digits. A lookup without its token or authorization is refused with 401.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public class OutsideServicesServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> refreshTokens = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Number of token requests answered, of each grant.
        /// </summary>
        public int PasswordGrants;
        public int RefreshGrants;

        public OutsideServicesServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Listen);
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:9001/";
            using (new OutsideServicesServer(prefix))
            {
                Console.WriteLine("Outside services stand-in listening at {0}; Ctrl+C stops it.", prefix);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }

        private async Task Listen()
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
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Write(context.Response, 500, new { error = ex.Message });
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var body = new StreamReader(request.InputStream).ReadToEnd();

            if (request.HttpMethod == "POST" && path.Equals("/Security/token", StringComparison.OrdinalIgnoreCase))
            {
                var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => Decode(p[0]), p => p.Length > 1 ? Decode(p[1]) : null);
                string grantType, userName, refreshToken, clientId, user;
                form.TryGetValue("grant_type", out grantType);
                form.TryGetValue("username", out userName);
                form.TryGetValue("refresh_token", out refreshToken);
                form.TryGetValue("client_id", out clientId);
                // The password is never read, so any non-empty user name gets tokens. An OAuth 2.0
                // password grant requires the server to check the owner's credentials.
                if (grantType == "password" && !string.IsNullOrEmpty(userName))
                {
                    Interlocked.Increment(ref PasswordGrants);
                    var newRefreshToken = Guid.NewGuid().ToString("n");
                    refreshTokens[newRefreshToken] = userName;
                    Write(context.Response, 200, new { access_token = NewAccessToken(userName), refresh_token = newRefreshToken, client_id = "client-" + userName });
                }
                else if (grantType == "refresh_token" && refreshToken != null && refreshTokens.TryGetValue(refreshToken, out user))
                {
                    Interlocked.Increment(ref RefreshGrants);
                    Write(context.Response, 200, new { access_token = NewAccessToken(user), refresh_token = refreshToken, client_id = clientId });
                }
                else
                {
                    Write(context.Response, 400, new { error = "invalid_grant" });
                }
            }
            else if (request.HttpMethod == "POST" && path.Equals("/cm/numbervalidation", StringComparison.OrdinalIgnoreCase))
            {
                // Any non-empty product token is accepted; its value is never checked against
                // known tokens.
                if (string.IsNullOrEmpty(request.Headers["X-CM-PRODUCTTOKEN"]))
                {
                    Write(context.Response, 401, new { message = "No product token" });
                    return;
                }
                var digits = Digits((string)JObject.Parse(body)["phonenumber"]);
                Write(context.Response, 200, new { valid_number = digits != null, format_e164 = digits == null ? null : "+" + digits, format_international = digits == null ? null : "+" + digits });
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/twilio/PhoneNumbers/", StringComparison.OrdinalIgnoreCase))
            {
                // Only the Basic scheme is looked for. The credentials are never checked, whereas
                // Twilio refuses wrong account credentials with 401.
                if (!(request.Headers["Authorization"] ?? string.Empty).StartsWith("Basic "))
                {
                    Write(context.Response, 401, new { message = "Authenticate" });
                    return;
                }
                var digits = Digits(Uri.UnescapeDataString(path.Substring("/twilio/PhoneNumbers/".Length)));
                if (digits == null)
                    Write(context.Response, 404, new { message = "The requested resource was not found" });
                else
                    Write(context.Response, 200, new { phone_number = "+" + digits, national_format = digits });
            }
            else
            {
                Write(context.Response, 404, new { message = "Not found" });
            }
        }

        private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

        private static string NewAccessToken(string user)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + Guid.NewGuid().ToString("n")));
        }

        private static string Digits(string number)
        {
            var match = Regex.Match((number ?? string.Empty).Trim(), @"^\+?(\d{8,15})$");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static void Write(HttpListenerResponse response, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

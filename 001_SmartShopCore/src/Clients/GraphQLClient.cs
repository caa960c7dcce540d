/*
 * Sends GraphQL queries as JSON POST requests to a shop endpoint and returns the reply parsed into
 * a JObject. When token fetching is on, Execute first checks the cached expiry. If the token is
 * missing or expired, it calls GetAdminAccessToken against the endpoint's host, passing
 * AccessField2 and AccessField3 as client credentials. The new token is stored in AccessField1 and
 * in eCommerce.Settings.Store, and AccessField1 then goes out in the X-Shopify-Access-Token
 * header. Failures are logged rather than thrown, so callers get null for most errors, and
 * MaskSecret keeps credentials and tokens from appearing whole in log text.
 */
using NLog;
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartShop.Core;
using System.Threading;

namespace SmartShop.Core.Clients
{
    public class GraphQLClient
    {
        /// <summary>
        /// Token fetching makes at most three tries with a one-second pause between them, so a full
        /// failure costs two seconds of sleep plus three requests.
        /// </summary>
        private const int TOKEN_MAX_RETRIES = 3;
        private const int TOKEN_RETRY_DELAY_MS = 1000;
        /// <summary>
        /// Cached token expiry in UTC. Null means no token is known yet, or the last reply gave no
        /// lifetime; either way every Execute with token fetching on requests a new token.
        /// </summary>
        private DateTime? _accessTokenExpiresAt;
        public ILogger Logger { get; set; }
        public string AccessField1 { get; set; }
        public string AccessField2 { get; set; }
        public string AccessField3 { get; set; }
        public bool GetAccessToken { get; set; }
        /// <summary>
        /// Expiry starts null, so with getAccessToken set the first Execute always fetches a token
        /// before sending the query.
        /// </summary>
        public GraphQLClient(ILogger logger, string accessField1, string accessField2, string accessField3, bool getAccessToken = false)
        {
            Logger            = logger;
            AccessField1      = accessField1;
            AccessField2      = accessField2;
            AccessField3      = accessField3;
            GetAccessToken    = getAccessToken;
            _accessTokenExpiresAt = null;
        }

        public JObject Execute(string path, string query, SecurityProtocolType securityProtocolType = SecurityProtocolType.SystemDefault, bool logRequest = false)
        {
            // Stays null unless a success body or an HTTP error body is parsed; this is what the
            // method returns.
            dynamic result = null;
            string json = null;
            string jsonError = null;

            try
            {
                if (GetAccessToken)
                {
                    // The stored expiry is already a minute earlier than the server's, so the
                    // token is replaced shortly before it would be rejected.
                    bool needsToken = !_accessTokenExpiresAt.HasValue || DateTime.UtcNow >= _accessTokenExpiresAt.Value;
                    if (needsToken)
                    {
                        TokenResponse tokenResult = null;
                        for (int attempt = 1; attempt <= TOKEN_MAX_RETRIES; attempt++)
                        {
                            Logger.Warn($"GetAdminAccessToken → Attempt {attempt}/{TOKEN_MAX_RETRIES}");
                            tokenResult = GetAdminAccessToken(new Uri(path).Host, AccessField2, AccessField3);
                            if (tokenResult != null)
                            {
                                Logger.Info($"GetAdminAccessToken → Token acquired successfully");
                                break;
                            }
                            if (attempt < TOKEN_MAX_RETRIES)
                            {
                                Logger.Warn($"GetAdminAccessToken → Retry in {TOKEN_RETRY_DELAY_MS} ms");
                                Thread.Sleep(TOKEN_RETRY_DELAY_MS);
                            }
                        }

                        // If every try fails, AccessField1 and the expiry keep their old values
                        // and the query is still sent with the old token; because the expiry is
                        // unchanged, the next call tries again.
                        if (tokenResult != null)
                        {
                            AccessField1 = tokenResult.AccessToken;
                            eCommerce.Settings.Store.AccessField1 = AccessField1;
                            _accessTokenExpiresAt = tokenResult.ExpiresAt;
                        }
                        else
                        {
                            Logger.Error("GetAdminAccessToken → Failed after all retries");
                        }
                    }
                }

                var request = (HttpWebRequest)WebRequest.Create(path);
                request.ContentType = "application/json";
                request.Method = "POST";
                request.Headers.Add("X-Shopify-Access-Token", AccessField1);
                // Five minutes in milliseconds, 300000.
                request.Timeout = 5 * 60 * 1000;

                ServicePointManager.Expect100Continue = true;
                // SystemDefault has the value 0, so the default argument is turned into TLS 1.2
                // and any other value is used as given. ServicePointManager settings apply to the
                // whole process, not just this request.
                ServicePointManager.SecurityProtocol = securityProtocolType == 0 ? SecurityProtocolType.Tls12 : (SecurityProtocolType)securityProtocolType;

                if (logRequest)
                {
                    string logMessage = $"GraphQLClient.Execute.Log. Path: {path}. Query: {query}";
                    Logger.Info(logMessage);
                }

                // A null or empty query sends a POST with no body.
                if (query != null && !string.IsNullOrEmpty(query))
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var strWriter = new StreamWriter(request.GetRequestStream()))
                        {
                            strWriter.Write(query);
                            strWriter.Close();
                        }
                        ms.Close();
                    }
                }

                // GetResponse throws WebException for a non-success HTTP status, which is handled
                // in the catch below.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        var sr = new StreamReader(stream);
                        json = sr.ReadToEnd();
                        sr.Close();
                    }
                    response.Close();
                }

                if (logRequest)
                {
                    string logMessage = $"GraphQLClient.Execute.Log. Result: {json}";
                    Logger.Info(logMessage);
                }

                // Parsed without a type into a JObject, which callers map onto their reply
                // classes; an empty body gives null.
                result = JsonConvert.DeserializeObject(json);
            }
            catch (WebException ex)
            {
                string messageError = $"GraphQLClient.Execute Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                Logger.Error(ex, messageError);
                // With no response, as on a timeout or connection failure, result stays null.
                if (ex.Response != null)
                {
                    using (Stream stream1 = ex.Response.GetResponseStream())
                    {
                        using (var sr = new StreamReader(stream1))
                        {
                            jsonError = sr.ReadToEnd();
                            sr.Close();
                        }
                        stream1.Close();
                    }
                    // HTTP error responses that carry a JSON body are returned parsed, so callers get
                    // shop error JSON in the same place as a success result.
                    try
                    {
                        // A non-JSON error body is only logged, leaving result null.
                        result = JsonConvert.DeserializeObject(jsonError);
                    }
                    catch (JsonException jex)
                    {
                        Logger.Error(jex, "GraphQLClient.Execute: error response body is not valid JSON.");
                    }
                }

                if (logRequest)
                {
                    string logMessage = $"GraphQLClient.Execute.Log. Result: {json}";
                    Logger.Error(logMessage);
                }
            }
            catch (Exception ex)
            {
                string messageError = $"GraphQLClient.Execute Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                Logger.Error(ex, messageError);
            }

            return result;
        }

        /// <summary>
        /// Client-credentials grant: posts form fields to the shop's token endpoint and returns the
        /// token with its shortened expiry, or null after logging on any failure or when the reply
        /// lacks access_token.
        /// </summary>
        private TokenResponse GetAdminAccessToken(string shopDomain, string clientId, string clientSecret)
        {
            try
            {
                Logger.Info("GetAdminAccessToken → START");

                string url = $"https://{shopDomain}/admin/oauth/access_token";
                Logger.Info($"GetAdminAccessToken → URL: {url}");
                // Credentials are logged masked, showing only their last four characters.
                Logger.Info($"GetAdminAccessToken → client_id: {MaskSecret(clientId)} | client_secret: {MaskSecret(clientSecret)}");

                var request     = (HttpWebRequest)WebRequest.Create(url);
                request.Method  = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = 5 * 60 * 1000;

                string post = $"grant_type=client_credentials" +
                              $"&client_id={clientId}" +
                              $"&client_secret={clientSecret}";

                Logger.Info("GetAdminAccessToken → Writing request body (masked)");

                using (var stream = request.GetRequestStream())
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(post);
                    writer.Flush();
                }

                Logger.Info("GetAdminAccessToken → Request sent");

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    Logger.Info($"GetAdminAccessToken → HTTP {(int)response.StatusCode} {response.StatusDescription}");

                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        string responseString = reader.ReadToEnd();
                        dynamic jsonResponse = JsonConvert.DeserializeObject(responseString);

                        if (jsonResponse != null && jsonResponse.access_token != null)
                        {
                            // A missing expires_in counts as 0, which leaves ExpiresAt null so
                            // every later Execute refetches.
                            int expiresIn = jsonResponse.expires_in != null ? (int)jsonResponse.expires_in : 0;
                            string accessToken = (string)jsonResponse.access_token;

                            Logger.Info($"GetAdminAccessToken → Token received: {MaskToken(accessToken)} | ExpiresIn: {expiresIn}s");

                            // Sixty seconds are taken off: expires_in 86399 gives an expiry 86339
                            // seconds from now, while expires_in 30 gives a time already past, so
                            // the next Execute fetches again.
                            var result = new TokenResponse
                            {
                                AccessToken = accessToken,
                                ExpiresAt   = expiresIn > 0 ? DateTime.UtcNow.AddSeconds(expiresIn - 60) : (DateTime?)null
                            };

                            Logger.Info($"GetAdminAccessToken → ExpiresAt: {result.ExpiresAt}");
                            Logger.Info("GetAdminAccessToken → SUCCESS");

                            return result;
                        }

                        Logger.Error("GetAdminAccessToken → access_token missing in response");
                        return null;
                    }
                }
            }
            catch (WebException ex)
            {
                Logger.Error(ex, "GetAdminAccessToken → WebException");

                try
                {
                    if (ex.Response != null)
                    {
                        using (var stream = ex.Response.GetResponseStream())
                        using (var sr = new StreamReader(stream))
                        {
                            string body = sr.ReadToEnd();
                            // The error body is logged with only its last six characters visible.
                            Logger.Error($"GetAdminAccessToken → Error response (masked): {MaskSecret(body, 6)}");
                        }
                    }
                }
                catch { }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetAdminAccessToken → Exception");
                return null;
            }
        }

        /// <summary>
        /// Keeps the last visibleEndChars characters and stars the rest: "abcdefgh" with 4 gives
        /// "****efgh". Values no longer than the visible count become a fixed "***", so their
        /// length is hidden, and null or empty comes back unchanged.
        /// </summary>
        private static string MaskSecret(string value, int visibleEndChars = 4)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            if (value.Length <= visibleEndChars)
                return "***";

            return new string('*', value.Length - visibleEndChars)
                   + value.Substring(value.Length - visibleEndChars);
        }

        private static string MaskToken(string token)
        {
            return MaskSecret(token, 4);
        }
    }

    /// <summary>
    /// Result of one token fetch; ExpiresAt is already a minute early, or null when no positive
    /// lifetime was given.
    /// </summary>
    internal class TokenResponse
    {
        public string AccessToken { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}

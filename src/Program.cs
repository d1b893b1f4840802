namespace CSMTestApp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.IdentityModel.Clients.ActiveDirectory;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;

    class Program
    {
        private static readonly string FrontdoorUrl = Environment.GetEnvironmentVariable("FRONTDOOR_URL") ?? "https://management.azure.com";
        private const string AADUrl = "https://login.windows.net/";
        private const string ResourceProviderApiVersion = "2018-01-01";
        private const string FrontdoorApiVersion = "2014-01-01";
        private const bool ShowResponseHeaders = false;

        static void Main(string[] args)
        {
            // If this value is not set, then the http requests sent by httpClient will fail once a certain number of
            // http requeust are made, since each of them will open different TCP connection and the default limit is
            // lower, refer https://msdn.microsoft.com/en-us/library/system.net.servicepointmanager.defaultconnectionlimit(v=vs.110).aspx
            ServicePointManager.DefaultConnectionLimit = Environment.ProcessorCount * 48;
            // Idle connections are released after 90 seconds.
            ServicePointManager.MaxServicePointIdleTime = 90 * 1000; // 90 seconds
            // Nagle and 100-continue are turned off so small requests are sent without waiting for
            // coalescing or an extra round trip.
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;

            string inputSubscriptionId = "";
            Guid subscriptionId;
            string authorizationHeader = null;

            // The subscription id is empty here, so this branch is skipped and the interactive
            // tenant and subscription chooser always runs.
            if (!string.IsNullOrEmpty(inputSubscriptionId) && Guid.TryParse(inputSubscriptionId, out subscriptionId))
            {
                authorizationHeader = NegotiateAuthorizationHeader(inputSubscriptionId);
            }
            else
            {
                var tokenCache = new Dictionary<TokenCacheKey, string>();

                // Use unfiltered authentication context to get the list of tenants
                var authResult = GetAuthorizationResult(tokenCache: tokenCache);

                // Result blocks the console thread until the chooser finishes; a console app has
                // no synchronization context, so this does not deadlock. A failed sign-in, no
                // subscription or an invalid index leaves no subscription to use.
                var authHeaders = authResult == null ? null : SubscriptionChooser(authResult, tokenCache).Result;
                if (authHeaders == null)
                {
                    Console.WriteLine("No subscription chosen, please restart the tool");
                    Console.ReadKey();
                    return;
                }

                inputSubscriptionId = authHeaders.Item1;
                authorizationHeader = authHeaders.Item2;
            }

            // We'll now create an HttpClient that will be used to send all of the requests in this sample.
            var httpClient = new HttpClient();

            // The common HTTP headers used by both Resource Provider and Frontdoor are 
            // "Authorization", "Content-Type".
            httpClient.DefaultRequestHeaders.Add("Authorization", authorizationHeader);

            Console.WriteLine(
                "Please enter resource Uri which looks like /subscriptions/<subid>/resourceGroups/<rgname>/providers/microsoft.storsimple/managers/<resource name> and can be obtained from the browser uri after browsing to the resource");
            string resourceUri = Console.ReadLine();
            try
            {
                // Any failure, including an invalid Uri or network error, is caught below; HTTP
                // error statuses are not exceptions and are just printed.
                HttpResponseMessage responseMessage = GetResource(httpClient, resourceUri).Result;
                PrintResponse(responseMessage);
            }
            catch (Exception)
            {
                Console.WriteLine(
                    "Something wrong with the passed resource Uri, please restart the tool:");
                Console.ReadKey();
                return;
            }

            while (true)
            {
                Console.WriteLine("Press 1 to get credentials, 2 to get shipping label and any other key to exist");
                // Console.ReadLine returns null at end of input, which leaves the loop like any other key.
                string cmd = Console.ReadLine() ?? string.Empty;
                if (cmd.ToLower() == "1")
                {
                    Console.WriteLine("Get Credentials action:");

                    HttpResponseMessage responseMessage = ListSecrets(httpClient, resourceUri).Result;
                    PrintResponse(responseMessage);
                    Console.WriteLine("Please see above for credentials and order details, before pressing any key for exit");
                }
                else if (cmd.ToLower() == "2")
                {
                    Console.WriteLine("Get shipping label action:");

                    HttpResponseMessage responseMessage = GetShippingLabel(httpClient, resourceUri).Result;
                    PrintResponse(responseMessage);
                    Console.WriteLine("Get shipping label action executed successfully, use sas key in output to download the label. Press any key to exit");
                }
                else
                {
                    break;
                }
            }

            // Reached only by leaving the loop with any input other than 1 or 2.
            Console.WriteLine("Invalid input given, please restart tool");
            Console.ReadKey();
        }

        private static Task<HttpResponseMessage> GetShippingLabel(HttpClient httpClient, string resourceUri)
        {
            // Frontdoor URL which has the request flowing through
            string requestUri = string.Format("{0}{1}/{2}", FrontdoorUrl, resourceUri, "downloadshippinglabel");

            requestUri = AppendApiVersion(requestUri, ResourceProviderApiVersion);

            return httpClient.PostAsync(requestUri, null);
        }

        private static Task<HttpResponseMessage> ListSecrets(HttpClient httpClient, string resourceUri)
        {
            // Frontdoor URL which has the request flowing through
            string requestUri =
                string.Format("{0}{1}/{2}", FrontdoorUrl, resourceUri, "listsecrets");

            requestUri = AppendApiVersion(requestUri, ResourceProviderApiVersion);

            return httpClient.PostAsync(requestUri, null);
        }

        private static Task<HttpResponseMessage> GetResource(HttpClient httpClient, string resourceUri)
        {
            // Frontdoor URL which has the request flowing through
            string requestUri =
                string.Format("{0}{1}", FrontdoorUrl, resourceUri);

            requestUri = AppendApiVersion(requestUri, ResourceProviderApiVersion);

            return httpClient.GetAsync(requestUri);
        }

        private static Task<HttpResponseMessage> GetSubscription(HttpClient httpClient, string subscriptionId)
        {
            // Frontdoor URL which has the request flowing through
            string requestUri =
                string.Format("{0}/subscriptions/{1}", FrontdoorUrl, subscriptionId);

            // Subscription and tenant listing use the older front door API version, not the
            // resource provider one.
            requestUri = AppendApiVersion(requestUri, FrontdoorApiVersion);

            return httpClient.GetAsync(requestUri);
        }

        private static string AppendApiVersion(string url, string apiVersion = ResourceProviderApiVersion)
        {
            // A null or whitespace version leaves the URL unchanged; otherwise the query string is
            // started with '?', so the URL must not already contain one.
            return !string.IsNullOrWhiteSpace(apiVersion) ? string.Format("{0}?api-version={1}", url, apiVersion) : url;
        }

        private static string NegotiateAuthorizationHeader(string subscriptionId)
        {
            using (var httpClient = new HttpClient())
            {

                HttpResponseMessage responseMessage = GetSubscription(httpClient, subscriptionId).Result;

                // A 401 is the only path that yields a header; any other status, including
                // success, is printed and then raises, so this call works only for an
                // unauthenticated client.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Single() throws unless exactly one WWW-Authenticate challenge is present.
                    var authChallenge = responseMessage.Headers.WwwAuthenticate.Single();

                    // Get the tenant Uri from the auth challenge, which has a format like this:
                    // Bearer authorization="https://login.windows.net/<tenant-id>", resource="https://management.azure.com"
                    Uri tenantUri =
                        new Uri(
                            authChallenge.Parameter.Split('=', ',')
                                         .ElementAt(1)
                                         .Trim('"'));

                    // Get the tenant Id from the auth Challenge which is the path in tenantAuthorization, then acquire token for it
                    var authResult = GetAuthorizationResult(tenantUri.AbsolutePath.Trim('/'));

                    // GetAuthorizationResult prints the error and returns null if token acquisition failed.
                    if (authResult == null)
                    {
                        throw new InvalidOperationException("Failure acquiring a token for the subscription's tenant.");
                    }

                    return authResult.CreateAuthorizationHeader();
                }

                PrintResponse(responseMessage);

                throw new InvalidOperationException(
                    "Failure requesting subscription information from Frontdoor.");
            }
        }

        private static AuthenticationResult GetAuthorizationResult(string tenantId = "common", IDictionary<TokenCacheKey, string> tokenCache = null, string userId = null)
        {
            // Authentication result which is returned by ADAL
            AuthenticationResult authResult = null;

            // AuthenticationContext uses a multi-origin ADAL cache under the hood.
            // We need to chose a subset associated to the given tenant.
            // We're passing the authority here, so it'll be set as the key to look up the tokens cache.
            // We'll also pass the tokenCache which is used to look up the existing tokens CACHE.
            // Finally we'll specify to validate the authority with AAD.
            // Since this is a desktop app, we're using a pre-registered ClientId.

            // More discussion around tenants, userIds, and refresh tokens.
            // When authenticating against a particular tenant, the user can required to provide credentials, 
            //   have previously cached credentials resolved or be silently authenticated using an existing refresh token.
            //   a user can have multiple refresh tokens that constitute a single session
            //   - each refresh token has an explicit userId and tenant (there are no use cases for silent authentication outside of a tenant)
            //     - if the specified userId is null, then all cached values for the tenant are searched for a token
            //   - a tenant can have tokens from separate users known as in the UI as multiple user accounts
            //     - userId is the common vestrige of the two
            //   - the cache is also used to help discover the UX copy in AAD (e.g. Test account vs. Test Account) 
            var thread = new Thread(() =>
            {
                // AcquireToken has to be called from an STA thread
                try
                {
                    var authenticationContext = new AuthenticationContext(
                        AADUrl + tenantId, // Authority
                        true, // validate with AAD
                        tokenCache);

                    // With a userId the cached session for that user is reused per tenant; without
                    // one the user is always prompted.
                    if (!string.IsNullOrEmpty(userId))
                    {
                        authResult = authenticationContext.AcquireToken(
                            "https://management.core.windows.net/", // Resource
                            "<client-id>", // ClientId
                            new Uri("urn:ietf:wg:oauth:2.0:oob"),      // Redirect Uri
                            userId);
                    }
                    else
                    {
                        authResult = authenticationContext.AcquireToken(
                            "https://management.core.windows.net/", // Resource
                            "<client-id>", // ClientId
                            new Uri("urn:ietf:wg:oauth:2.0:oob"),      // Redirect Uri
                            PromptBehavior.Always);
                    }
                }
                catch (Exception exception)
                {
                    // Errors are only printed here; callers receive null and must cope with it.
                    Console.WriteLine(exception.Message);
                }
            });

            // AcquireToken may show an interactive sign-in window, which needs a single-threaded
            // apartment; the console main thread is not guaranteed to be one, so a dedicated STA
            // thread is used.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "AcquireTokenThread";
            thread.Start();
            // Join blocks until the thread ends, so authResult is fully assigned before it is read
            // below.
            thread.Join();

            return authResult;
        }

        private static async Task<string[]> GetTenantIds(HttpClient httpClient)
        {
            string requestUri = string.Format("{0}/tenants", FrontdoorUrl);

            requestUri = AppendApiVersion(requestUri, FrontdoorApiVersion);

            var responseMessage = await httpClient.GetAsync(requestUri);

            // An error status is printed, and nothing is listed.
            if (!responseMessage.IsSuccessStatusCode)
            {
                PrintResponse(responseMessage);
                return new string[0];
            }

            string responseContentString = await responseMessage.Content.ReadAsStringAsync();

            // Expects a top-level object with a "value" array.
            return
                FromJson<JObject>(responseContentString).Value<JArray>("value")
                .Select(tenant => tenant.Value<string>("tenantId"))
                .ToArray();
        }

        private static async Task<string[]> GetSubscriptionIds(HttpClient httpClient)
        {
            string requestUri = string.Format("{0}/subscriptions", FrontdoorUrl);
            requestUri = AppendApiVersion(requestUri, FrontdoorApiVersion);

            var responseMessage = await httpClient.GetAsync(requestUri);

            // An error status is printed, and nothing is listed.
            if (!responseMessage.IsSuccessStatusCode)
            {
                PrintResponse(responseMessage);
                return new string[0];
            }

            string responseContentString = await responseMessage.Content.ReadAsStringAsync();

            return
                FromJson<JObject>(responseContentString).Value<JArray>("value")
                .Select(subscription => subscription.Value<string>("subscriptionId"))
                .ToArray();
        }

        private static async Task<Tuple<string, string>> SubscriptionChooser(AuthenticationResult authResult, IDictionary<TokenCacheKey, string> tokenCache)
        {
                // we use subscriptionId and TenantId to create the authorization header that subsequent clients will use
                using (var tenantClient = new HttpClient())
                {
                    tenantClient.DefaultRequestHeaders.Add("Authorization", authResult.CreateAuthorizationHeader());

                    string[] tenantIds = await GetTenantIds(tenantClient);

                    var subscriptionIds = new List<Tuple<string, string>>();
                    foreach (var tenantId in tenantIds)
                    {
                        // scope the auth result to the new tenant, using the same userId if present
                        var authResultForTenant = GetAuthorizationResult(tenantId, tokenCache, authResult.UserInfo.UserId);

                        // A tenant whose token could not be acquired (the error is printed) lists no subscriptions.
                        if (authResultForTenant == null)
                        {
                            continue;
                        }

                        // with new auth results set the default request headers
                        using (var subscriptionClient = new HttpClient())
                        {
                            var tenantAuthHeader = authResultForTenant.CreateAuthorizationHeader();
                            subscriptionClient.DefaultRequestHeaders.Add("Authorization", tenantAuthHeader);

                            // the results of this operation are not correctly associated with the parent tenant
                            // (e.g. each subscription is associated with a different tenant - this is just
                            //       how the underlying API behaves)
                            // we have to fuse the two results back together after they are returned
                            string[] forTenant = await GetSubscriptionIds(subscriptionClient);

                            // Each subscription is paired with the header of the tenant it was
                            // listed under, so the chosen tuple carries the header that matched
                            // it.
                            subscriptionIds.AddRange(forTenant.Select(subId => Tuple.Create(subId, tenantAuthHeader)));
                        }
                    }

                    // Skip(1).Any() is true only when there are at least two subscriptions, so a
                    // single one is picked without asking and an empty list yields null.
                    if (subscriptionIds.Skip(1).Any())
                    {
                        // if we have more than one context return a set to the user for them to choose
                        for (int i = 0; i < subscriptionIds.Count; i++)
                        {
                            Console.WriteLine(" {0}: {1}", i, subscriptionIds[i].Item1);
                        }
                        Console.Write("Choose subscription by index: ");

                        // Non-numeric input or an index outside 0 to Count-1 chooses none.
                        int index;
                        return int.TryParse(Console.ReadLine(), out index) && index >= 0 && index < subscriptionIds.Count ? subscriptionIds[index] : null;
                    }
                    else
                    {
                        return subscriptionIds.FirstOrDefault();
                    }
                }
        }

        private static void PrintResponse(HttpResponseMessage responseMessage, int indentSpaces = 4)
        {
            // Print request uri
            Console.WriteLine("Request Uri: {0}", responseMessage.RequestMessage.RequestUri.AbsoluteUri);

            // Print response status code
            Console.Write(IndentLines(string.Format("Status: {0}", responseMessage.StatusCode), indentSpaces));

             // Print response content
            var responseContentString = responseMessage.Content.ReadAsStringAsync().Result;
            try
            {
                // The body is tried as an object, then an array, then a bare value; the cast
                // failure of each attempt moves on to the next.
                Console.WriteLine(IndentLines(ToJson(FromJson<JObject>(responseContentString)), indentSpaces));
            }
            catch (InvalidCastException)
            {
                try
                {
                    Console.WriteLine(IndentLines(ToJson(FromJson<JArray>(responseContentString)), indentSpaces));
                }
                catch (InvalidCastException)
                {
                    Console.WriteLine(IndentLines(ToJson(FromJson<JValue>(responseContentString)), indentSpaces));
                }
            }
            catch (JsonException)
            {
                // A body that is not JSON, such as an error page, is printed as it is.
                Console.WriteLine(IndentLines(responseContentString, indentSpaces));
            }
        }

        private static T FromJson<T>(string json)
        {
            // Camel-case names and UTC-assumed dates affect typed deserialization only; JObject
            // output keeps the original property names.
            var jsonSerializerSettings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> { new StringEnumConverter { CamelCaseText = false },
                        new IsoDateTimeConverter
                            {
                                DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal
                            } },
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };

            return JsonConvert.DeserializeObject<T>(json, jsonSerializerSettings);
        }

        private static string ToJson(object objectToConvert)
        {
            // TypeNameHandling.Auto adds type names only where the declared type differs, which
            // does not happen for the JToken values printed here.
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple
            };
            jsonSerializerSettings.Converters.Add(new StringEnumConverter());
            return JsonConvert.SerializeObject(objectToConvert, Formatting.Indented, jsonSerializerSettings);
        }

        private static string IndentLines(string inputLines, int numberOfSpaces)
        {
            // Empty lines are dropped, so blank lines in the input do not appear in the indented
            // output; every kept line ends with a newline.
            var lines = inputLines.Split(new string[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            return lines.Aggregate(
                new StringBuilder(),
                (sb, line) =>
                    sb.AppendFormat("{0}{1}{2}", "".PadLeft(numberOfSpaces), line, Environment.NewLine),
                sb => sb.ToString());
        }
    }
}

// Stand-in for the cloud management endpoint (CSMTestApp's FrontdoorUrl), which cannot be had here.
// An HttpListener on 127.0.0.1 serves, from a JSON data file, only what CSMTestApp calls: the tenants,
// the subscriptions of the token's tenant, and each resource's body and action bodies. The bearer token
// is the unsigned JWT of the sign-in library's stand-in (stubs/ActiveDirectory); its "tid" is the tenant.
// Usage: Frontdoor.exe [port, default 5080] [data file, default data.json beside the program]
namespace Frontdoor
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            var data = JObject.Parse(File.ReadAllText(dataFile));

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:{0}", port);

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    JToken body = Handle(data, context.Request, context.Response);
                    byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception exception)
                {
                    // One request that can't be answered (one that the listener already refused, say) ends no other.
                    Console.WriteLine(exception.Message);
                }
            }
        }

        // Returns the body to send; the status stays 200 unless an error sets it on the response.
        private static JToken Handle(JObject data, HttpListenerRequest request, HttpListenerResponse response)
        {
            string tenantId = TenantOf(request.Headers["Authorization"]);
            if (tenantId == null)
            {
                return Error(response, HttpStatusCode.Unauthorized, "AuthenticationFailed", "The request carries no readable bearer token.");
            }

            if (string.IsNullOrEmpty(request.QueryString["api-version"]))
            {
                return Error(response, HttpStatusCode.BadRequest, "MissingApiVersionParameter", "The api-version query parameter (?api-version=) is required for all requests.");
            }

            var tenants = data["tenants"].Children<JObject>().ToList();
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "GET" && path == "/tenants")
            {
                return new JObject { { "value", new JArray(tenants.Select(t => new JObject { { "id", "/tenants/" + t["tenantId"] }, { "tenantId", t["tenantId"] } })) } };
            }

            if (request.HttpMethod == "GET" && path == "/subscriptions")
            {
                var subscriptions = tenants.Where(t => SameId(t["tenantId"], tenantId)).SelectMany(t => t["subscriptions"]);
                return new JObject { { "value", new JArray(subscriptions.Select(s => new JObject { { "id", "/subscriptions/" + s["subscriptionId"] }, { "subscriptionId", s["subscriptionId"] }, { "displayName", s["displayName"] } })) } };
            }

            // A GET reads the resource itself; a POST runs the action named by the last path segment.
            string resourceId = path;
            string action = null;
            int lastSlash = path.LastIndexOf('/');
            if (request.HttpMethod == "POST" && lastSlash >= 0)
            {
                resourceId = path.Substring(0, lastSlash);
                action = path.Substring(lastSlash + 1);
            }

            var resource = data["resources"].FirstOrDefault(r => SameId(r["id"], resourceId));
            JToken body = resource == null ? null : action == null ? resource["body"] : resource["actions"][action];
            if (body == null)
            {
                return Error(response, HttpStatusCode.NotFound, "ResourceNotFound", string.Format("The resource '{0}' was not found.", path));
            }

            string subscriptionId = resourceId.Split('/')[2];
            var owner = tenants.FirstOrDefault(t => t["subscriptions"].Any(s => SameId(s["subscriptionId"], subscriptionId)));
            if (owner == null || !SameId(owner["tenantId"], tenantId))
            {
                return Error(response, HttpStatusCode.Unauthorized, "InvalidAuthenticationTokenTenant", string.Format("The access token is from the wrong issuer: tenant '{0}' does not own subscription '{1}'.", tenantId, subscriptionId));
            }

            return body;
        }

        // The tenant ("tid") of "Bearer <header>.<payload>.<signature>", or null when it can't be read.
        private static string TenantOf(string authorization)
        {
            try
            {
                string payload = authorization.Substring("Bearer ".Length).Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + ((4 - (payload.Length % 4)) % 4), '=');
                return (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["tid"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool SameId(JToken id, string other)
        {
            return string.Equals((string)id, other, StringComparison.OrdinalIgnoreCase);
        }

        private static JToken Error(HttpListenerResponse response, HttpStatusCode status, string code, string message)
        {
            response.StatusCode = (int)status;
            return new JObject { { "error", new JObject { { "code", code }, { "message", message } } } };
        }
    }
}

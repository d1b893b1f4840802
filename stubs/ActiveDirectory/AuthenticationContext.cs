// Stand-in for the sign-in library (Microsoft.IdentityModel.Clients.ActiveDirectory), which cannot be had
// here. It holds only the members that CSMTestApp calls, opens no window and makes no network call:
// AcquireToken issues an unsigned JWT whose payload names the tenant ("tid") and the user ("upn"),
// which the management endpoint's stand-in (stubs/Frontdoor) reads.
namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public sealed class TokenCacheKey
    {
    }

    public enum PromptBehavior
    {
        Always,
    }

    public sealed class UserInfo
    {
        public string UserId { get; internal set; }
    }

    public sealed class AuthenticationResult
    {
        private readonly string accessToken;

        internal AuthenticationResult(string accessToken, string userId)
        {
            this.accessToken = accessToken;
            this.UserInfo = new UserInfo { UserId = userId };
        }

        public UserInfo UserInfo { get; private set; }

        public string CreateAuthorizationHeader()
        {
            return "Bearer " + this.accessToken;
        }
    }

    public sealed class AuthenticationContext
    {
        private readonly string tenantId;

        public AuthenticationContext(string authority, bool validateAuthority, IDictionary<TokenCacheKey, string> tokenCache)
        {
            // The tenant is the authority's last path segment: "common" or a tenant id. An authority
            // without one is refused, so no token can be had for it.
            this.tenantId = new Uri(authority).AbsolutePath.Trim('/');
            if (this.tenantId.Length == 0)
            {
                throw new ArgumentException("The authority names no tenant: " + authority, "authority");
            }
        }

        public AuthenticationResult AcquireToken(string resource, string clientId, Uri redirectUri, string userId)
        {
            return this.Issue(userId);
        }

        public AuthenticationResult AcquireToken(string resource, string clientId, Uri redirectUri, PromptBehavior promptBehavior)
        {
            // Nobody is prompted: the one who signs in is the machine's user.
            return this.Issue(Environment.UserName);
        }

        private AuthenticationResult Issue(string userId)
        {
            var header = new JObject { { "alg", "none" }, { "typ", "JWT" } };
            var payload = new JObject { { "tid", this.tenantId }, { "upn", userId } };
            return new AuthenticationResult(Base64Url(header) + "." + Base64Url(payload) + ".", userId);
        }

        private static string Base64Url(JObject part)
        {
            var bytes = Encoding.UTF8.GetBytes(part.ToString(Formatting.None));
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}

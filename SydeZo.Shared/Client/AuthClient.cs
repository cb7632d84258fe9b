using System.Net.Http;
using System.Threading.Tasks;
using SydeZo.Shared.Models;
using SydeZo.Shared.TestHost;

namespace SydeZo.Shared.Client
{
    public class AuthClient : ApiClient
    {
        public AuthClient(string? bearerToken = null) : base(bearerToken)
        {
        }

        public AuthClient(System.Uri baseUri, string? bearerToken = null) : base(baseUri, bearerToken)
        {
        }

        /// <summary>
        /// Internal, so only this assembly and its friend assemblies can route calls through a test
        /// host.
        /// </summary>
        internal AuthClient(ITestHost testHost, string? bearerToken = null) : base(testHost, bearerToken)
        {
        }

        /// <summary>
        /// Creates a token with restricted permissions and a shorter lifetime
        /// </summary>
        /// <param name="request">Options to restrict the token with</param>
        /// <returns>A new token that can be used in places of the current token with the applied restrictions</returns>
        public Task<CreateRestrictedTokenResult> CreateRestrictedTokenAsync(CreateRestrictedTokenRequest request)
        {
            // The current token authorizes this call and is marked required, because the service
            // derives the narrower token from the caller's own permissions.
            return BuildRequest(HttpMethod.Post)
                .AddBearerAuth(BearerToken, required: true)
                .AddPath("auth", "restrict")
                .AddContent(request)
                .SendAsync<CreateRestrictedTokenResult>();
        }

    }
}

// Stand-in for the Auth0.OidcClient sign-in package (a hosted sign-in service, not rebuilt here).
// LoginResult's token setters are internal, so LoginAsync answers with an error result: no browser on this device.
using IdentityModel.OidcClient;

namespace Auth0.OidcClient
{
    public class Auth0ClientOptions
    {
        public string Domain { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string Scope { get; set; }
    }

    public class Auth0Client
    {
        public Auth0ClientOptions Options { get; }

        public Auth0Client(Auth0ClientOptions options)
        {
            Options = options;
        }

        public Task<LoginResult> LoginAsync(object extraParameters = null, CancellationToken cancellationToken = default)
            => Task.FromResult(new LoginResult("no browser on this device to sign in at " + Options.Domain));
    }
}

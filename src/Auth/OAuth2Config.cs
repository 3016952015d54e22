/*
 * Supplies the client credentials and the token endpoint that OAuth2TokenService posts to.
 */
namespace Dallator.sdk.Chat.Service.Client.Auth
{
    public class OAuth2Config
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string TokenEndpoint { get; set; }

        public string Scope { get; set; }
    }
}

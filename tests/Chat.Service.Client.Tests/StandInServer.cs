/*
 * Starts the stand-in chat server in-process on a free port and builds the library's clients
 * against it as a caller would.
 */
using System.Net.Http;
using Dallator.sdk.Chat.Service.Client.Auth;
using Dallator.sdk.Chat.Service.Client.Dtos;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Dallator.sdk.Chat.Service.Client.Tests
{
    public sealed class StandInServer : System.IDisposable
    {
        private readonly WebApplicationFactory<Program> _factory;

        public StandInServer() : this(3600)
        {
        }

        internal StandInServer(int tokenLifetimeSeconds)
        {
            // The server's token endpoint reads TokenLifetimeSeconds, and port 0 lets Kestrel pick
            // a free port.
            _factory = new WebApplicationFactory<Program>()
                .WithWebHostBuilder(builder => builder.UseSetting("TokenLifetimeSeconds", tokenLifetimeSeconds.ToString()).UseUrls("http://127.0.0.1:0"));
            // Kestrel gives the server a real socket, so plain HttpClient instances and the
            // SignalR connection can reach it.
            _factory.UseKestrel();
            _factory.StartServer();
            // The trailing slash is trimmed because callers append paths such as "/connect/token".
            BaseUrl = _factory.ClientOptions.BaseAddress.ToString().TrimEnd('/');
        }

        public string BaseUrl { get; }

        /// <summary>
        /// The default id and secret must match the server's ClientId and ClientSecret settings, or
        /// token requests get invalid_client.
        /// </summary>
        public OAuth2TokenService TokenService(string clientSecret = "example-secret", string scope = null) =>
            new(new HttpClient(), new OAuth2Config { ClientId = "example-client", ClientSecret = clientSecret, TokenEndpoint = BaseUrl + "/connect/token", Scope = scope });

        /// <summary>
        /// Each client gets its own HttpClient but shares the token service passed in.
        /// </summary>
        public ApiClient ApiClient(OAuth2TokenService tokenService) =>
            new(new HttpClient(), new ApiSettings { BaseUrl = BaseUrl }, tokenService);

        public void Dispose() => _factory.Dispose();
    }
}

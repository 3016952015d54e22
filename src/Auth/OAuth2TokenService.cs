/*
 * Obtains access tokens with the OAuth2 client-credentials grant and caches one token per instance
 * until shortly before it expires. Both clients call GetAccessTokenAsync before each request, so
 * only the first call and calls made after expiry reach the token endpoint.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dallator.sdk.Chat.Service.Client.Auth
{
    public class OAuth2TokenService
    {
        private readonly HttpClient _httpClient;
        private readonly OAuth2Config _config;
        private string _accessToken;
        private DateTime _expiresAt;

        public OAuth2TokenService(HttpClient httpClient, OAuth2Config configOptions)
        {
            _httpClient = httpClient;
            _config = configOptions;
        }

        public async Task<string> GetAccessTokenAsync()
        {
            // A null token means none has been fetched yet; _expiresAt starts at
            // DateTime.MinValue, so the first call always requests a token.
            if (_accessToken != null && DateTime.UtcNow < _expiresAt)
            {
                return _accessToken; // Return cached token if valid
            }

            // Build token request
            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, _config.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(
                [
                    new KeyValuePair<string, string>("client_id", _config.ClientId),
                    new KeyValuePair<string, string>("client_secret", _config.ClientSecret),
                    new KeyValuePair<string, string>("grant_type", "client_credentials"),
                    new KeyValuePair<string, string>("scope", _config.Scope ?? "api")
                ])
            };

            // Send request
            var response = await _httpClient.SendAsync(tokenRequest);

            // A rejected request throws with the status and the body, leaving any previous token
            // and expiry untouched.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException(
                    $"Failed to retrieve access token. Status Code: {response.StatusCode}. Content: {errorContent}");
            }

            // Parse response
            var responseContent = await response.Content.ReadAsStringAsync();
            // Only malformed JSON is rewrapped below; a missing property makes GetProperty raise
            // KeyNotFoundException, which passes through unchanged.
            try
            {
                using var payload = JsonDocument.Parse(responseContent);
                _accessToken = payload.RootElement.GetProperty("access_token").GetString();
                int expiresIn = payload.RootElement.GetProperty("expires_in").GetInt32();

                // The expiry is moved 60 seconds earlier so a token is not used right at its
                // limit. Example: expires_in 3600 caches the token for 3540 seconds. An expires_in
                // of 60 or less puts the expiry in the past, so the next call fetches again.
                _expiresAt = DateTime.UtcNow.AddSeconds(expiresIn - 60);
                return _accessToken;
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Failed to parse token response. Content: {responseContent}", ex);
            }
        }
    }
}

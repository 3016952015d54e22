/*
 * Job 1: client-credentials tokens from the stand-in's token endpoint, cached until 60 s before
 * they expire, and refused requests.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Dallator.sdk.Chat.Service.Client.Tests
{
    public class OAuth2TokenServiceTests
    {
        [Fact]
        public async Task GetAccessTokenAsync_CachesTokenUntilSixtySecondsBeforeExpiry()
        {
            using var server = new StandInServer();
            var tokenService = server.TokenService();
            string token = await tokenService.GetAccessTokenAsync();
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Equal(token, await tokenService.GetAccessTokenAsync());

            // A 60-second token is already within the 60-second margin when issued, so each call
            // fetches a new one. The server draws random tokens, so consecutive calls differ.
            using var shortLived = new StandInServer(60);
            var shortLivedService = shortLived.TokenService();
            Assert.NotEqual(await shortLivedService.GetAccessTokenAsync(), await shortLivedService.GetAccessTokenAsync());
        }

        [Fact]
        public async Task GetAccessTokenAsync_RefusedSecretOrScopeThrows()
        {
            using var server = new StandInServer();
            // A wrong secret gets a 401 with invalid_client, and a scope unlike the server's
            // setting gets a 400 with invalid_scope. Both reach the caller as
            // InvalidOperationException carrying the error text.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => server.TokenService("wrong-secret").GetAccessTokenAsync());
            Assert.Contains("invalid_client", error.Message);
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => server.TokenService(scope: "admin").GetAccessTokenAsync());
            Assert.Contains("invalid_scope", error.Message);
        }
    }
}

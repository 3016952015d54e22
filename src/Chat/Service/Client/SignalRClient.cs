/*
 * Maintains a WebSocket connection to the chat hub so that questions can be sent and streamed
 * answers received as events. The constructor blocks while it fetches a token and builds the
 * connection. ConnectAsync must then start the connection before SendMessageAsync will send
 * anything. Questions go out through the hub method "StreamQuestion", and each "ReceiveAnswer"
 * message from the hub is passed to subscribers through OnMessageReceived.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Dallator.sdk.Chat.Service.Client.Auth;
using Dallator.sdk.Chat.Service.Client.Dtos;

namespace Chat.Service.Client
{
    public class SignalRClient
    {
        private HubConnection _connection;
        private readonly OAuth2TokenService _tokenService;

        public event Action<MessageDto> OnMessageReceived;

        public SignalRClient(ApiSettings apiSettings, OAuth2TokenService tokenService)
        {
            _tokenService = tokenService;
            // Blocking here means the connection is built but not started when the constructor
            // returns; a token failure surfaces from the constructor wrapped in an
            // AggregateException.
            Task.Run(() => InitializeAsync(apiSettings)).Wait();
        }

        private async Task InitializeAsync(ApiSettings apiSettings)
        {
            // Retrieve the access token
            string token = _tokenService.GetAccessTokenAsync().Result;

            // SignalR URL with the access token as a query parameter
            string hubUrl = apiSettings.BaseUrl + "/_apis/server/hubs/chat" + "?access_token=" + token;

            // The token is read once and fixed into hubUrl, so every StartAsync on this connection
            // sends that same value.
            _connection = new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    // SignalR allows skipping negotiation only when the transport is limited to
                    // WebSockets, so these two settings go together.
                    options.SkipNegotiation = true;
                    options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
                })
                .Build();

            // Event handler for the hub's Answer, not the SendMessage
            _connection.On<MessageDto>("ReceiveAnswer", message =>
            {
                // With no subscriber the answer is dropped, so attach handlers before calling
                // ConnectAsync.
                OnMessageReceived?.Invoke(message); // Fire the event when a message is received
            });
        }

        public async Task ConnectAsync()
        {
            try
            {
                await _connection.StartAsync();
                Console.WriteLine("Connected to SignalR hub.");
            }
            catch (Exception ex)
            {
                // Failures are written to the console and rethrown, as the connection stays
                // disconnected.
                Console.WriteLine($"Error connecting: {ex.Message}");
                throw;
            }
        }

        public async Task SendMessageAsync(MessageForCreationDto message)
        {
            // When the connection is not in the Connected state, the message is dropped without an
            // error.
            if (_connection.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("StreamQuestion", message);
            }
        }

        public async Task DisconnectAsync()
        {
            await _connection.StopAsync();
        }

        private async Task<string> GetTokenAsync()
        {
            return await _tokenService.GetAccessTokenAsync(); // This is the method to retrieve a token via the OAuth2 flow
        }
    }
}

/*
 * The library's one short example: asks a question about a text file in a new thread and prints the
 * streamed answer, then rates it ThumbsUp and lists the thread's messages with their feedback.
 * Arguments: the server's base URL, a text file and a question; optionally the client id and secret,
 * which default to the stand-in server's settings.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Chat.Service.Client;
using Dallator.sdk.Chat.Service.Client;
using Dallator.sdk.Chat.Service.Client.Auth;
using Dallator.sdk.Chat.Service.Client.Dtos;

string baseUrl = args[0].TrimEnd('/'), filePath = args[1], question = args[2];
var httpClient = new HttpClient();
var tokenService = new OAuth2TokenService(httpClient, new OAuth2Config
{
    ClientId = args.Length > 3 ? args[3] : "example-client",
    ClientSecret = args.Length > 4 ? args[4] : "example-secret",
    TokenEndpoint = baseUrl + "/connect/token"
});
var apiSettings = new ApiSettings { BaseUrl = baseUrl };
var apiClient = new ApiClient(httpClient, apiSettings, tokenService);
var chat = new SignalRClient(apiSettings, tokenService);

ThreadDto thread = await apiClient.AddThreadAsync(new ThreadForCreationDto { Name = "Example" });
await apiClient.UploadSourceDocument(new SourceDocumentForFileUploadDto { FilePath = filePath }, overrideFileName: true);

Guid answerId = Guid.Empty;
chat.OnMessageReceived += part =>
{
    answerId = part.Id;
    Console.WriteLine($"Answer part: {part.Content}");
};
await chat.ConnectAsync();
await chat.SendMessageAsync(new MessageForCreationDto { ThreadId = thread.Id, Content = question, ContentType = "text/plain", MessageType = "Question" });

await apiClient.RateMessageAsync(answerId, "ThumbsUp");
foreach (MessageDto message in await apiClient.GetMessagesByThreadIdAsync(thread.Id))
    Console.WriteLine($"{message.MessageType} ({message.Feedback ?? "no feedback"}): {message.Content}");
await chat.DisconnectAsync();

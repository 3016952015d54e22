/*
 * Jobs 14 and 15: a source document uploaded and trained through ApiClient, then a question asked
 * over the chat hub through SignalRClient, with the client's rules for a connection that is not up
 * and its constructor on a thread whose context is blocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Chat.Service.Client;
using Dallator.sdk.Chat.Service.Client.Dtos;
using Xunit;

namespace Dallator.sdk.Chat.Service.Client.Tests
{
    /// <summary>
    /// One server serves all tests in this class. Only the first test trains a document, so its
    /// answer lines come from that file alone.
    /// </summary>
    public class SignalRClientTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;

        public SignalRClientTests(StandInServer server)
        {
            _server = server;
        }

        private static MessageForCreationDto Question(string content, Guid threadId) =>
            new() { Content = content, ThreadId = threadId, ContentType = "text/plain", MessageType = "Question" };

        [Fact]
        public async Task UploadedDocumentAnswersQuestionAskedOverTheHub()
        {
            var tokenService = _server.TokenService();
            var apiClient = _server.ApiClient(tokenService);
            string path = Path.Combine(Path.GetTempPath(), $"colours-{Guid.NewGuid()}.txt");
            // The question's words are how, does, the, snow, look. "The sky" matches on "the" and
            // "Snow" on "snow", but no word in "Grass grows green." matches. "look" and "looks"
            // count as different words.
            File.WriteAllText(path, "The sky looks blue.\nGrass grows green.\nSnow looks white.\n");
            // The citation check below relies on the node's name being the uploaded file's name.
            await apiClient.UploadSourceDocument(new SourceDocumentForFileUploadDto { FilePath = path }, overrideFileName: true);
            var thread = await apiClient.AddThreadAsync(new ThreadForCreationDto { Name = "colours" });

            var chat = new SignalRClient(new ApiSettings { BaseUrl = _server.BaseUrl }, tokenService);
            var parts = new List<MessageDto>();
            chat.OnMessageReceived += parts.Add;
            await chat.ConnectAsync();
            await chat.SendMessageAsync(Question("How does the snow look?", thread.Id));
            // The parts are read right after these calls, so the test relies on every
            // ReceiveAnswer part being handled by the time SendMessageAsync completes.
            await chat.DisconnectAsync();

            Assert.Equal(new[] { "The sky looks blue.", "Snow looks white." }, parts.Select(p => p.Content));
            // The hub gives every part of one answer the same Id, which is also the stored
            // answer's Id.
            Assert.Single(parts.Select(p => p.Id).Distinct());
            Assert.All(parts, p => Assert.Equal(Path.GetFileName(path), Assert.Single(p.Citations).Name));
            var messages = await apiClient.GetMessagesByThreadIdAsync(thread.Id);
            // The stored answer joins the parts with "\n" and follows the stored question.
            Assert.Equal(new[] { "How does the snow look?", "The sky looks blue.\nSnow looks white." }, messages.Select(m => m.Content));
            Assert.Equal(parts[0].Id, messages[1].Id);
        }

        [Fact]
        public async Task SendMessageAsync_BeforeConnectIsDropped()
        {
            var tokenService = _server.TokenService();
            var apiClient = _server.ApiClient(tokenService);
            var thread = await apiClient.AddThreadAsync(new ThreadForCreationDto { Name = "never asked" });

            var chat = new SignalRClient(new ApiSettings { BaseUrl = _server.BaseUrl }, tokenService);
            // Sending before ConnectAsync must neither throw nor reach the hub. The thread stays
            // empty, with not even the question stored.
            await chat.SendMessageAsync(Question("Anyone there?", thread.Id));

            Assert.Empty(await apiClient.GetMessagesByThreadIdAsync(thread.Id));
        }

        [Fact]
        public void Constructor_OnThreadWhoseContextIsBlockedReturns()
        {
            var tokenService = _server.TokenService();
            // Construction runs on its own thread with a context that never runs posted work. If
            // the constructor waited on a continuation captured on that context, it would hang and
            // Join would time out.
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                new SignalRClient(new ApiSettings { BaseUrl = _server.BaseUrl }, tokenService);
            }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
        }

        // Like a UI thread's context: what is posted to it would run only once the thread is free.
        private sealed class BlockedContext : SynchronizationContext
        {
            /// <summary>
            /// Dropping every posted callback means nothing queued to this context ever runs.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        [Fact]
        public async Task ConnectAsync_WhereNothingListensThrows()
        {
            // Binding to port 0 yields a free port, and stopping the listener leaves nothing
            // listening there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var chat = new SignalRClient(new ApiSettings { BaseUrl = $"http://127.0.0.1:{port}" }, _server.TokenService());
            // Any exception type passes. Only the failure to connect is checked.
            await Assert.ThrowsAnyAsync<Exception>(chat.ConnectAsync);
        }
    }
}

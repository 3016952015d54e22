/*
 * Jobs 2-13: messages and threads through ApiClient against the stand-in server, with the
 * query-string rules that the lists rest on and the error status that surfaces as an exception.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dallator.sdk.Chat.Service.Client.Dtos;
using Xunit;

namespace Dallator.sdk.Chat.Service.Client.Tests
{
    /// <summary>
    /// Every test in this class shares one running server through the class fixture, so messages
    /// and threads pile up across tests. Tests therefore use unique GUID markers or their own
    /// thread, and assert only on what they created.
    /// </summary>
    public class ApiClientTests : IClassFixture<StandInServer>
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh client and
        /// token service against the shared server.
        /// </summary>
        private readonly ApiClient _client;

        public ApiClientTests(StandInServer server)
        {
            _client = server.ApiClient(server.TokenService());
        }

        /// <summary>
        /// With threadId left null, the message belongs to no thread. The server's thread listing
        /// matches ThreadId exactly, so such a message never appears under a thread.
        /// </summary>
        private Task<MessageDto> AddAsync(string content, Guid? threadId = null) =>
            _client.AddMessageAsync(new MessageForCreationDto { Content = content, ThreadId = threadId, ContentType = "text/plain", MessageType = "Question" });

        [Fact]
        public async Task GetMessagesAsync_AppliesFiltersSortAndPaging()
        {
            // The "&" only survives when the value is percent-encoded.
            string marker = "salt & pepper " + Guid.NewGuid();
            foreach (string suffix in new[] { "a", "c", "b" })
                await AddAsync(marker + suffix);

            // Arguments are filter, sort order, page number, page size. The filter keeps the three
            // marker messages, "-Content" sorts them descending to c, b, a, and the server skips
            // (2 - 1) * 1 = 1 and takes 1, leaving b.
            var page = await _client.GetMessagesAsync($"Content@={marker}", "-Content", 2, 1);
            Assert.Equal(marker + "b", Assert.Single(page).Content);

            var all = await _client.GetMessagesAsync();
            // With no query parameters the server neither filters nor pages, and its list keeps
            // creation order. The marker messages therefore come back as a, c, b.
            Assert.Equal(new[] { "a", "c", "b" }.Select(s => marker + s), all.Where(m => m.Content.StartsWith(marker)).Select(m => m.Content));
        }

        [Fact]
        public void QueryString_SkipsEmptyArgumentsAndEncodesValues()
        {
            // Empty or null arguments add no parameter, so nothing at all yields an empty string
            // rather than a lone "?".
            Assert.Equal("", QueryStringHelper.CreateQueryString(FilterQueryHelper.GatherQueryParams("", "", null, null)));
            // The "@=" operator is percent-encoded, and a page number of 0 is still written
            // because only absent values are skipped. No PageSize is sent, so the server would
            // ignore this PageNumber.
            Assert.Equal("?Filters=Name%40%3Dbot&PageNumber=0",
                QueryStringHelper.CreateQueryString(FilterQueryHelper.GatherQueryParams("Name@=bot", null, 0)));
        }

        [Fact]
        public async Task GetMessagesByThreadIdAsync_ListsOnlyThatThread()
        {
            var thread = await _client.AddThreadAsync(new ThreadForCreationDto { Name = "by thread" });
            await AddAsync("first", thread.Id);
            await AddAsync("elsewhere");
            await AddAsync("second", thread.Id);

            var messages = await _client.GetMessagesByThreadIdAsync(thread.Id);
            // "elsewhere" has no ThreadId and is left out, while the thread's messages come back
            // in the order they were added.
            Assert.Equal(new[] { "first", "second" }, messages.Select(m => m.Content));
        }

        [Fact]
        public async Task AddMessageAsync_ReturnsStoredMessage()
        {
            // A random thread id that names no thread is accepted, because the server's message
            // POST never checks that the thread exists.
            var threadId = Guid.NewGuid();
            var message = await AddAsync("hello", threadId);
            Assert.NotEqual(Guid.Empty, message.Id);
            Assert.Equal(threadId, message.ThreadId);
            // The server's AddMessage sets Version to 1 on every new message.
            Assert.Equal(1, message.Version);
            Assert.Equal("hello", message.Content);
        }

        [Fact]
        public async Task GetMessageByIdAsync_ReadsMessageAndUnknownIdThrows()
        {
            var message = await AddAsync("read me");
            Assert.Equal("read me", (await _client.GetMessageByIdAsync(message.Id)).Content);
            // An unknown id makes the server answer 404, which the client surfaces as
            // HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetMessageByIdAsync(Guid.NewGuid()));
        }

        [Fact]
        public async Task UpdateMessageAsync_ReplacesFields()
        {
            var message = await AddAsync("draft");
            // The server's PUT replaces every field with the update's values, so fields not set
            // here are overwritten too.
            await _client.UpdateMessageAsync(message.Id, new MessageForUpdateDto { Content = "final", IsFlagged = true });

            var updated = await _client.GetMessageByIdAsync(message.Id);
            Assert.Equal("final", updated.Content);
            Assert.True(updated.IsFlagged);
            // Each PUT increments Version, so one update takes it from 1 to 2.
            Assert.Equal(2, updated.Version);
        }

        [Fact]
        public async Task RateMessageAsync_SetsFeedbackAndKeepsOtherFields()
        {
            var message = await AddAsync("rated");
            var citations = new[] { new MessageCitationDto { Name = "guide.txt" } }.ToList();
            // This update sets the fields that the rating must keep.
            await _client.UpdateMessageAsync(message.Id, new MessageForUpdateDto { Content = "rated", ContentType = "text/plain", MessageType = "Answer", IsPinned = true, Citations = citations });

            // The server's PUT overwrites all fields. Content, type, pin and citations can only
            // survive the rating if it sends them back along with Feedback.
            await _client.RateMessageAsync(message.Id, "ThumbsDown");

            var rated = await _client.GetMessageByIdAsync(message.Id);
            Assert.Equal("ThumbsDown", rated.Feedback);
            Assert.Equal(("rated", "text/plain", "Answer", true), (rated.Content, rated.ContentType, rated.MessageType, rated.IsPinned));
            Assert.Equal("guide.txt", Assert.Single(rated.Citations).Name);
        }

        [Fact]
        public async Task DeleteMessageAsync_RemovesMessage()
        {
            var message = await AddAsync("gone");
            await _client.DeleteMessageAsync(message.Id);
            // The deleted id now gets a 404 and so throws like any unknown id.
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetMessageByIdAsync(message.Id));
        }

        [Fact]
        public async Task GetThreadsAsync_AppliesFiltersSortAndPaging()
        {
            string marker = Guid.NewGuid().ToString();
            foreach (string name in new[] { "b", "a", "c" })
                await _client.AddThreadAsync(new ThreadForCreationDto { Name = marker + name });

            // Names are added as b, a, c. Sorting by Name gives a, b, c, and page 1 of size 2
            // keeps a and b.
            var page = await _client.GetThreadsAsync($"Name@={marker}", "Name", 1, 2);
            Assert.Equal(new[] { marker + "a", marker + "b" }, page.Select(t => t.Name));
        }

        [Fact]
        public async Task AddThreadAsync_ReturnsCreatedThread()
        {
            var thread = await _client.AddThreadAsync(new ThreadForCreationDto { Name = "new thread" });
            Assert.NotEqual(Guid.Empty, thread.Id);
            Assert.Equal("new thread", thread.Name);
        }

        [Fact]
        public async Task GetThreadByIdAsync_ReadsThread()
        {
            var thread = await _client.AddThreadAsync(new ThreadForCreationDto { Name = "read thread" });
            Assert.Equal("read thread", (await _client.GetThreadByIdAsync(thread.Id)).Name);
        }

        [Fact]
        public async Task UpdateThreadAsync_RenamesThread()
        {
            var thread = await _client.AddThreadAsync(new ThreadForCreationDto { Name = "old name" });
            await _client.UpdateThreadAsync(thread.Id, new ThreadForUpdateDto { Name = "new name" });
            Assert.Equal("new name", (await _client.GetThreadByIdAsync(thread.Id)).Name);
        }

        [Fact]
        public async Task DeleteThreadAsync_RemovesThread()
        {
            var thread = await _client.AddThreadAsync(new ThreadForCreationDto { Name = "doomed" });
            await _client.DeleteThreadAsync(thread.Id);
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetThreadByIdAsync(thread.Id));
        }
    }
}

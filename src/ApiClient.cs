/*
 * Wraps the chat service's REST endpoints for messages, threads and source-document nodes in typed
 * async methods. Every public call first puts a bearer token from the shared OAuth2TokenService on
 * the HttpClient's default headers. It then builds a URL from BaseUrl, the fixed "_apis/server"
 * segment and an endpoint path, and sends the request. Any non-success status becomes an
 * HttpRequestException through EnsureSuccessStatusCode. JSON bodies are written and read with
 * Newtonsoft.Json. A document upload is a three-call sequence: create a node, upload the file to
 * it, then start training it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Dallator.sdk.Chat.Service.Client.Auth;
using Dallator.sdk.Chat.Service.Client.Dtos;

namespace Dallator.sdk.Chat.Service.Client
{
    /// <summary>
    /// Client for interacting with the Chat API.
    /// </summary>
    public class ApiClient
    {
        private readonly OAuth2TokenService _tokenService; 
        /// <summary>
        /// Shared by every call; its DefaultRequestHeaders carry the Authorization header that
        /// AddAuthorizationHeaderAsync overwrites before each request, so any other user of this
        /// same HttpClient instance also sends that header.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ApiSettings _apiSettings;
        private readonly SourceDocumentSettings _sourceDocumentSettings;
        /// <summary>
        /// BaseUrl is expected without a trailing slash, because a "/" is always inserted before
        /// this segment; for example, BaseUrl "B" gives "B/_apis/server/api/external-messages".
        /// </summary>
        private readonly string _apiBase = "_apis/server";

        /// <summary>
        /// Initializes a new instance of the ApiClient class.
        /// </summary>
        /// <param name="httpClient">HttpClient instance for making HTTP requests.</param>
        public ApiClient(HttpClient httpClient, ApiSettings apiSettings, OAuth2TokenService tokenService)
        {
            _httpClient = httpClient;
            _tokenService = tokenService;
            _apiSettings = apiSettings;
        }

        /// <summary>
        /// Adds the authorization header to the HttpClient.
        /// </summary>
        private async Task AddAuthorizationHeaderAsync()
        {
            // The token service returns its cached token until shortly before expiry, so only the
            // first call, or a call after expiry, makes a token request.
            string token = await _tokenService.GetAccessTokenAsync();
            // Replacing the header on every call keeps it current once the token service has
            // renewed the token.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Retrieves messages filtered and sorted according to the provided parameters
        /// </summary>
        /// <param name="filters">The filters to apply to the query</param>
        /// <param name="sortOrder">The sort order to apply</param>
        /// <param name="pageNumber">The page number to retrieve</param>
        /// <param name="pageSize">The number of messages per page</param>
        /// <returns>A list of MessageDtos</returns>
        public async Task<List<MessageDto>> GetMessagesAsync(string filters = null, string sortOrder = null, int? pageNumber = null, int? pageSize = null)
        {
            await AddAuthorizationHeaderAsync();
            // Only supplied arguments become parameters; with none, queryString is empty and the
            // bare collection endpoint is called. Example: pageNumber 2 and pageSize 10 give
            // "?PageNumber=2&PageSize=10".
            var queryParams = FilterQueryHelper.GatherQueryParams(filters, sortOrder, pageNumber, pageSize);
            var queryString = QueryStringHelper.CreateQueryString(queryParams);
            HttpResponseMessage response = await _httpClient.GetAsync(_apiSettings.BaseUrl + "/" + _apiBase + "/api/external-messages" + queryString);
            // Throws HttpRequestException for any non-2xx status, so the deserialization below
            // runs only on success.
            response.EnsureSuccessStatusCode();
            string jsonString = await response.Content.ReadAsStringAsync();
            // A JSON null body yields a null list rather than an empty one.
            return JsonConvert.DeserializeObject<List<MessageDto>>(jsonString);
        }

        /// <summary>
        /// Retrieves all messages in a thread based on the thread ID
        /// </summary>
        /// <param name="threadId">The identifier of the thread containing the messages</param>
        /// <returns>A list of MessageDtos</returns>
        public async Task<List<MessageDto>> GetMessagesByThreadIdAsync(Guid threadId)
        {
            await AddAuthorizationHeaderAsync();
            // The Guid is formatted in its default hyphenated form without braces, directly into
            // the path.
            HttpResponseMessage response = await _httpClient.GetAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/external-messages/thread/{threadId}");
            response.EnsureSuccessStatusCode();
            string jsonString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<MessageDto>>(jsonString);
        }

        /// <summary>
        /// Adds a new message to the server.
        /// </summary>
        /// <param name="message">The message to create</param>
        /// <returns>The created message</returns>
        public async Task<MessageDto> AddMessageAsync(MessageForCreationDto message)
        {
            await AddAuthorizationHeaderAsync();
            // The whole DTO is serialized as the POST body, including the BotId and ExternalUserId
            // defaults when the caller leaves them unset.
            var jsonContent = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _httpClient.PostAsync(_apiSettings.BaseUrl + "/" + _apiBase + "/api/external-messages", jsonContent);
            response.EnsureSuccessStatusCode();
            string jsonString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<MessageDto>(jsonString);
        }

        /// <summary>
        /// Retrieves the details of a message. 
        /// </summary>
        /// <param name="messageId">The unique identifier of the message to retrieve</param>
        /// <returns>Message object</returns>
        public async Task<MessageDto> GetMessageByIdAsync(Guid messageId)
        {
            await AddAuthorizationHeaderAsync();
            HttpResponseMessage response = await _httpClient.GetAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/external-messages/{messageId}");
            response.EnsureSuccessStatusCode();
            string jsonString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<MessageDto>(jsonString);
        }

        /// <summary>
        /// Flags a message as thumbs up or down.
        /// </summary>
        /// <param name="messageId">The ID of the message being flagged</param>
        /// <param name="feedback">The feedback (either "ThumbsUp" or "ThumbsDown")</param>
        public async Task RateMessageAsync(Guid messageId, string feedback)
        {
            await AddAuthorizationHeaderAsync();
            // Read-modify-write: the current message is fetched so that every updatable field can
            // be sent back unchanged, with only Feedback replaced by the new value; if this fetch
            // fails, no update is sent.
            MessageDto message = await GetMessageByIdAsync(messageId);

            // Id, ThreadId, Version and LastModifiedOn are not part of MessageForUpdateDto, so
            // they are not sent.
            var messageUpdateRequest = new MessageForUpdateDto
            {
                Content = message.Content,
                ContentType = message.ContentType,
                MessageType = message.MessageType,
                Feedback = feedback,
                IsFlagged = message.IsFlagged,
                IsPinned = message.IsPinned,
                Citations = message.Citations
            };
            await UpdateMessageAsync(messageId, messageUpdateRequest);
        }

        /// <summary>
        /// Updates a message
        /// </summary>
        /// <param name="messageId">The ID of the message being updated</param>
        /// <param name="message">The updated message content</param>
        public async Task UpdateMessageAsync(Guid messageId, MessageForUpdateDto message)
        {
            await AddAuthorizationHeaderAsync();
            // The whole DTO is sent, including false flags and null fields that the caller left
            // unset.
            var jsonContent = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _httpClient.PutAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/external-messages/{messageId}", jsonContent);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Deletes a mesaage
        /// </summary>
        /// <param name="messageId">The id of the message that should be deleted</param>
        public async Task DeleteMessageAsync(Guid messageId)
        {
            await AddAuthorizationHeaderAsync();
            HttpResponseMessage response = await _httpClient.DeleteAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/external-messages/{messageId}");
            // Any 2xx status counts as success; the response body is not read.
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Retrieves the list of threads in the external for the user. 
        /// </summary>
        /// <param name="filters">The filters to apply to the query</param>
        /// <param name="sortOrder">The sort order to apply</param>
        /// <param name="pageNumber">The page number to retrieve</param>
        /// <param name="pageSize">The number of messages per page</param>
        /// <returns>A list of ThreadDtos</returns>
        public async Task<List<ThreadDto>> GetThreadsAsync(string filters = null, string sortOrder = null, int? pageNumber = null, int? pageSize = null)
        {
            await AddAuthorizationHeaderAsync();
            // Same parameter rules as GetMessagesAsync; only the endpoint and the result type
            // differ.
            var queryParams = FilterQueryHelper.GatherQueryParams(filters, sortOrder, pageNumber, pageSize);
            var queryString = QueryStringHelper.CreateQueryString(queryParams);
            HttpResponseMessage response = await _httpClient.GetAsync(_apiSettings.BaseUrl + "/" + _apiBase + "/api/external-threads" + queryString);
            response.EnsureSuccessStatusCode();
            string jsonString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<ThreadDto>>(jsonString);
        }

        /// <summary>
        /// Adds a new thread to the server.
        /// </summary>
        /// <param name="thread">Thread object</param>
        public async Task<ThreadDto> AddThreadAsync(ThreadForCreationDto thread)
        {
            await AddAuthorizationHeaderAsync();
            // The BotId and ExternalUserId defaults of ThreadForCreationDto are sent when the
            // caller leaves them unset.
            var jsonContent = new StringContent(JsonConvert.SerializeObject(thread), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _httpClient.PostAsync(_apiSettings.BaseUrl + "/" + _apiBase + "/api/external-threads", jsonContent);
            response.EnsureSuccessStatusCode();
            string jsonString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<ThreadDto>(jsonString);
        }

        /// <summary>
        /// Retrieves the details of a thread. 
        /// </summary>
        /// <param name="threadId">The unique identifier of the thread to retrieve</param>
        /// <returns>Thread object</returns>
        public async Task<ThreadDto> GetThreadByIdAsync(Guid threadId)
        {
            await AddAuthorizationHeaderAsync();
            HttpResponseMessage response = await _httpClient.GetAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/external-threads/{threadId}");
            response.EnsureSuccessStatusCode();
            string jsonString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<ThreadDto>(jsonString);
        }

        /// <summary>
        /// Sends only Name, the sole field of ThreadForUpdateDto; a null Name is serialized as JSON
        /// null.
        /// </summary>
        public async Task UpdateThreadAsync(Guid threadId, ThreadForUpdateDto thread)
        {
            await AddAuthorizationHeaderAsync();
            var jsonContent = new StringContent(JsonConvert.SerializeObject(thread), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _httpClient.PutAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/external-threads/{threadId}", jsonContent);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Deletes by id; no body is read back, and a non-2xx status throws.
        /// </summary>
        public async Task DeleteThreadAsync(Guid threadId)
        {
            await AddAuthorizationHeaderAsync();
            HttpResponseMessage response = await _httpClient.DeleteAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/external-threads/{threadId}");
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Uploads the source document of a bot.
        /// </summary>
        /// <param name="sourceDocument">The source document details for training.</param>
        ///<param name="overrideFileName">The file name should be overriden with the Name of the sourceDocument</param>
        public async Task UploadSourceDocument(SourceDocumentForFileUploadDto sourceDocument, bool overrideFileName = false)
        {
            // Example: FilePath "docs/guide.pdf" sets Name to "guide.pdf". This changes the
            // caller's record in place, because a record is a reference type.
            if (overrideFileName)
            {
                sourceDocument.Name = Path.GetFileName(sourceDocument.FilePath);
            }
            // Order matters: the node must exist before its id can be used for the upload, and
            // training runs only after the file is on the node. A failure at any step throws and
            // skips the remaining steps, leaving whatever the earlier steps created in place.
            Guid nodeId = await CreateNodeAsync(sourceDocument);
            await UploadDocumentToNodeAsync(nodeId, sourceDocument.FilePath);
            await TrainNodeAsync(nodeId);
        }

        private async Task UploadDocumentToNodeAsync(Guid nodeId, string documentPath)
        {
            // Setup the request
            await AddAuthorizationHeaderAsync();

            // Create multi-part form data
            using (var form = new MultipartFormDataContent())
            {
                // Node ID as Text Content
                var nodeIdContent = new StringContent(nodeId.ToString(), Encoding.UTF8, "application/json");
                // The node id travels as a text form field named NodeId next to the file part.
                form.Add(nodeIdContent, "NodeId");

                // From File as Binary Content
                using (var fileStream = new FileStream(documentPath, FileMode.Open, FileAccess.Read))
                using (var fileContent = new StreamContent(fileStream))
                {
                    // Set the correct file Content-Type
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    
                    // Set the file name and content along with content type
                    string fileName = Path.GetFileName(documentPath);
                    // The part named File carries only the bare file name, so local directories
                    // are not sent. The stream is read when PutAsync sends the form and is
                    // disposed when the using blocks end. A missing file throws before this point,
                    // after the node was already created.
                    form.Add(fileContent, "File", fileName);

                    // Make the request
                    var response = await _httpClient.PutAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/nodes", form);

                    // Ensure the request was successful
                    response.EnsureSuccessStatusCode();

                    // Read and print server response
                    string responseContent = await response.Content.ReadAsStringAsync();
                    // The response body is only logged; nothing from it is returned to
                    // UploadSourceDocument.
                    Console.WriteLine("Server Response: " + responseContent);
                }
            }
        }

        /// <summary>
        /// Serializes the whole record as the node description, including FilePath and the get-only
        /// IsAsset, which Newtonsoft writes because it is readable; the reply's Id becomes the node
        /// id for the later steps.
        /// </summary>
        private async Task<Guid> CreateNodeAsync(SourceDocumentForFileUploadDto sourceDocument)
        {
            // Setup the request
            await AddAuthorizationHeaderAsync();

            // Convert the object to JSON string
            var jsonContent = new StringContent(JsonConvert.SerializeObject(sourceDocument), Encoding.UTF8, "application/json");

            // Make the request
            HttpResponseMessage response = await _httpClient.PostAsync(_apiSettings.BaseUrl + "/" + _apiBase + "/api/nodes", jsonContent);

            // Ensure the request was successful
            response.EnsureSuccessStatusCode();

            // Retrieve the response content as a string
            string jsonString = await response.Content.ReadAsStringAsync();

            // Deserialize the response string into a class object of type CreateNodeResponse
            var dataResponse = JsonConvert.DeserializeObject<CreateNodeResponse>(jsonString);

            // Only Id is used; if the reply lacks an id, Guid.Empty is returned and the following
            // calls target that value.
            return dataResponse.Id;
        }

        /// <summary>
        /// Starts training by POSTing to the node's own path; HttpClient sends a request with no
        /// body when content is null.
        /// </summary>
        private async Task TrainNodeAsync(Guid nodeId)
        {
            // Setup the request
            await AddAuthorizationHeaderAsync();

            // Make the request
            HttpResponseMessage response = await _httpClient.PostAsync($"{_apiSettings.BaseUrl}/{_apiBase}/api/nodes/{nodeId}", null);

            // Ensure the request was successful
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Newtonsoft fills these public fields by matching JSON names case-insensitively, so a
        /// reply key "id" populates Id.
        /// </summary>
        private class CreateNodeResponse
        {
            public Guid Id;
            public Guid ProjectId;
            public Guid ParentId;
            public Guid SourceId;
        }

    }
}

/*
 * Stand-in for the chat service and its sign-in (token) service, so that the client library can run
 * end to end; it is not the real service. All state lives in memory and is lost when it stops.
 * - POST /connect/token issues random bearer tokens for the client id, secret and scope in the
 *   settings.
 * - Every path under /_apis/server needs one of those tokens, in the Authorization header or, for
 *   the hub, as the access_token query parameter.
 * - api/external-messages and api/external-threads store messages and threads; their lists apply
 *   the Filters, SortOrder, PageNumber and PageSize parameters that FilterQueryHelper writes.
 * - api/nodes creates source-document nodes, takes a file upload for a node and trains it.
 * - hubs/chat answers StreamQuestion with the lines of the trained documents that share a word
 *   with the question, sent as "ReceiveAnswer" parts, and stores question and answer as messages.
 */
using System.Reflection;
using System.Security.Cryptography;
using Dallator.sdk.Chat.Service.Client.Dtos;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton<ChatStore>();
var app = builder.Build();
var store = app.Services.GetRequiredService<ChatStore>();

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["client_id"] != app.Configuration["ClientId"] || form["client_secret"] != app.Configuration["ClientSecret"])
        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    if (form["scope"] != app.Configuration["Scope"])
        return Results.Json(new { error = "invalid_scope" }, statusCode: 400);
    int lifetime = app.Configuration.GetValue("TokenLifetimeSeconds", 3600);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    store.Tokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = lifetime });
});

// Checks the token, then lets one REST call at a time at the in-memory lists.
app.Use(async (context, next) =>
{
    if (!context.Request.Path.StartsWithSegments("/_apis/server"))
    {
        await next();
        return;
    }
    string header = context.Request.Headers.Authorization;
    string token = header?.StartsWith("Bearer ") == true ? header[7..] : context.Request.Query["access_token"];
    if (token == null || !store.Tokens.TryGetValue(token, out var expiresAt) || expiresAt < DateTime.UtcNow)
    {
        context.Response.StatusCode = 401;
        return;
    }
    if (!context.Request.Path.StartsWithSegments("/_apis/server/api"))
    {
        await next();
        return;
    }
    await store.Gate.WaitAsync();
    try { await next(); }
    finally { store.Gate.Release(); }
});

var messages = app.MapGroup("/_apis/server/api/external-messages");
messages.MapGet("", (HttpRequest request) => Query(request, store.Messages));
messages.MapGet("/thread/{threadId:guid}", (Guid threadId) => store.Messages.Where(m => m.ThreadId == threadId).ToList());
messages.MapPost("", (MessageForCreationDto message) => store.AddMessage(message));
messages.MapGet("/{id:guid}", (Guid id) => store.Messages.Find(m => m.Id == id) is { } message ? Results.Ok(message) : Results.NotFound());
messages.MapPut("/{id:guid}", (Guid id, MessageForUpdateDto update) =>
{
    if (store.Messages.Find(m => m.Id == id) is not { } message)
        return Results.NotFound();
    message.Content = update.Content;
    message.ContentType = update.ContentType;
    message.MessageType = update.MessageType;
    message.Feedback = update.Feedback;
    message.IsFlagged = update.IsFlagged;
    message.IsPinned = update.IsPinned;
    message.Citations = update.Citations;
    message.Version++;
    message.LastModifiedOn = DateTime.UtcNow;
    return Results.NoContent();
});
messages.MapDelete("/{id:guid}", (Guid id) => store.Messages.RemoveAll(m => m.Id == id) > 0 ? Results.NoContent() : Results.NotFound());

var threads = app.MapGroup("/_apis/server/api/external-threads");
threads.MapGet("", (HttpRequest request) => Query(request, store.Threads.Select(store.WithPins).ToList()));
threads.MapPost("", (ThreadForCreationDto thread) =>
{
    var created = new ThreadDto { Id = Guid.NewGuid(), Name = thread.Name, LastModifiedOn = DateTime.UtcNow };
    store.Threads.Add(created);
    return created;
});
threads.MapGet("/{id:guid}", (Guid id) => store.Threads.Find(t => t.Id == id) is { } thread ? Results.Ok(store.WithPins(thread)) : Results.NotFound());
threads.MapPut("/{id:guid}", (Guid id, ThreadForUpdateDto update) =>
{
    if (store.Threads.Find(t => t.Id == id) is not { } thread)
        return Results.NotFound();
    thread.Name = update.Name;
    thread.LastModifiedOn = DateTime.UtcNow;
    return Results.NoContent();
});
threads.MapDelete("/{id:guid}", (Guid id) => store.Threads.RemoveAll(t => t.Id == id) > 0 ? Results.NoContent() : Results.NotFound());

var nodes = app.MapGroup("/_apis/server/api/nodes");
nodes.MapPost("", (SourceDocumentForFileUploadDto document) =>
{
    var node = new Node { Id = Guid.NewGuid(), Name = document.Name };
    store.Nodes.Add(node);
    return new { id = node.Id };
});
nodes.MapPut("", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (store.Nodes.Find(n => n.Id.ToString() == form["NodeId"]) is not { } node)
        return Results.NotFound();
    var file = form.Files["File"];
    using var reader = new StreamReader(file.OpenReadStream());
    node.FileName = file.FileName;
    node.Text = await reader.ReadToEndAsync();
    return Results.Ok(new { node.Id, node.Name, node.FileName, Characters = node.Text.Length });
});
nodes.MapPost("/{id:guid}", (Guid id) =>
{
    if (store.Nodes.Find(n => n.Id == id) is not { } node)
        return Results.NotFound();
    if (node.Text == null)
        return Results.BadRequest(new { error = "no file uploaded to this node" });
    node.Lines = node.Text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    return Results.NoContent();
});

app.MapHub<ChatHub>("/_apis/server/hubs/chat");
app.Run();

// Filters ("Name==x" equal, "Name@=x" contains, comma-separated), sorts ("Name" or "-Name") and
// pages the list by the DTO's property names; an unknown property answers 400.
static IResult Query<T>(HttpRequest request, List<T> items)
{
    IEnumerable<T> result = items;
    foreach (string term in request.Query["Filters"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries))
    {
        bool contains = term.Contains("@=");
        string[] parts = term.Split(contains ? "@=" : "==", 2);
        if (parts.Length < 2 || Property<T>(parts[0]) is not { } property)
            return Results.BadRequest(new { error = $"unknown filter {term}" });
        result = result.Where(item => property.GetValue(item)?.ToString() is { } text
            && (contains ? text.Contains(parts[1], StringComparison.OrdinalIgnoreCase) : text.Equals(parts[1], StringComparison.OrdinalIgnoreCase)));
    }
    string sortOrder = request.Query["SortOrder"];
    if (!string.IsNullOrEmpty(sortOrder))
    {
        if (Property<T>(sortOrder.TrimStart('-')) is not { } property)
            return Results.BadRequest(new { error = $"unknown sort order {sortOrder}" });
        result = sortOrder.StartsWith('-') ? result.OrderByDescending(item => property.GetValue(item)) : result.OrderBy(item => property.GetValue(item));
    }
    if (int.TryParse(request.Query["PageSize"], out int pageSize))
    {
        int pageNumber = int.TryParse(request.Query["PageNumber"], out int number) ? number : 1;
        result = result.Skip((pageNumber - 1) * pageSize).Take(pageSize);
    }
    return Results.Ok(result.ToList());
}

static PropertyInfo Property<T>(string name) =>
    typeof(T).GetProperty(name.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

/// <summary>
/// The in-memory state: issued tokens with their expiry, messages and threads in creation order,
/// and source-document nodes.
/// </summary>
class ChatStore
{
    public readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> Tokens = new();
    public readonly SemaphoreSlim Gate = new(1, 1);
    public readonly List<MessageDto> Messages = [];
    public readonly List<ThreadDto> Threads = [];
    public readonly List<Node> Nodes = [];

    public MessageDto AddMessage(MessageForCreationDto message) => AddMessage(new MessageDto
    {
        Id = Guid.NewGuid(),
        ThreadId = message.ThreadId,
        Content = message.Content,
        ContentType = message.ContentType,
        MessageType = message.MessageType,
        Citations = message.Citations
    });

    public MessageDto AddMessage(MessageDto message)
    {
        message.Version = 1;
        message.LastModifiedOn = DateTime.UtcNow;
        Messages.Add(message);
        return message;
    }

    public ThreadDto WithPins(ThreadDto thread)
    {
        thread.HasPinnedMessages = Messages.Exists(m => m.ThreadId == thread.Id && m.IsPinned);
        return thread;
    }
}

/// <summary>
/// A source-document node: its name, the uploaded file and, once trained, the file's lines.
/// </summary>
class Node
{
    public Guid Id;
    public string Name;
    public string FileName;
    public string Text;
    public string[] Lines;
}

/// <summary>
/// The chat hub: a question is stored, answered from the trained documents in parts, and the
/// whole answer is stored under the parts' Id.
/// </summary>
class ChatHub(ChatStore store) : Hub
{
    public async Task StreamQuestion(MessageForCreationDto question)
    {
        await store.Gate.WaitAsync();
        try
        {
            store.AddMessage(question);
            var words = Words(question.Content);
            var parts = store.Nodes.Where(n => n.Lines != null)
                .SelectMany(n => n.Lines.Where(line => Words(line).Overlaps(words))
                    .Select(line => (Content: line, Citation: new MessageCitationDto { Name = n.Name, Type = "Document" })))
                .ToList();
            if (parts.Count == 0)
                parts.Add(("No trained document answers this question.", null));
            Guid answerId = Guid.NewGuid();
            MessageDto Answer(string content, List<MessageCitationDto> citations) => new()
            {
                Id = answerId,
                ThreadId = question.ThreadId,
                Content = content,
                ContentType = "text/plain",
                MessageType = "Answer",
                Citations = citations
            };
            foreach (var part in parts)
                await Clients.Caller.SendAsync("ReceiveAnswer", Answer(part.Content, part.Citation == null ? [] : [part.Citation]));
            var answer = Answer(string.Join("\n", parts.Select(p => p.Content)),
                parts.Where(p => p.Citation != null).Select(p => p.Citation).DistinctBy(c => c.Name).ToList());
            store.AddMessage(answer);
        }
        finally { store.Gate.Release(); }
    }

    static HashSet<string> Words(string text) =>
        new(System.Text.RegularExpressions.Regex.Matches(text ?? "", @"\w+").Select(m => m.Value.ToLowerInvariant()));
}

// Stand-in for the realtime server, written from RealtimeClient and AccountSession: a WebSocket on
// 127.0.0.1 (port from the command line) carrying JSON text frames. Accounts, tokens and flags live
// in memory. Field and method names come from the same StringTable placeholder as the library.
// Error codes: unknown token S607, wrong password S627, unknown user or not signed in S628
// (SN = StringTable.CachedTextN()).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using App.Text;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();
var accounts = new ConcurrentDictionary<string, Account>();
var tokens = new ConcurrentDictionary<string, Account>();
app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var session = new Session(socket);
    while (await session.ReadAsync() is JsonObject frame)
    {
        var id = frame[StringTable.CachedText699()]?.DeepClone();
        var method = (string?)frame[StringTable.CachedText413()];
        var data = frame[StringTable.CachedText414()] as JsonObject ?? new JsonObject();
        JsonObject reply;
        try
        {
            var result = Handle(session, method, data);
            reply = new JsonObject { [StringTable.CachedText413()] = StringTable.CachedText614(), [StringTable.CachedText699()] = id, [StringTable.CachedText414()] = result };
        }
        catch (Failure f)
        {
            reply = new JsonObject { [StringTable.CachedText413()] = StringTable.CachedText698(), [StringTable.CachedText699()] = id, [StringTable.CachedText85()] = f.Code, [StringTable.CachedText477()] = f.Code };
        }
        await session.SendAsync(reply);
        if (reply[StringTable.CachedText413()]!.GetValue<string>() != StringTable.CachedText614())
            continue;
        if (method == StringTable.CachedText632())
            await session.SendAsync(Event(StringTable.CachedText632(), new JsonObject { [StringTable.CachedText616()] = session.Account!.Name }));
        if (method == StringTable.CachedText620())
            await session.SendAsync(Event(StringTable.CachedText701(), new JsonObject()));
    }
});
app.Run("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "47820"));

JsonObject Handle(Session session, string? method, JsonObject data)
{
    string Text(string key) => (string?)data[key] ?? "";
    if (method == StringTable.CachedText693())
        return new JsonObject();
    if (method == StringTable.CachedText615())
    {
        var account = new Account(Text(StringTable.CachedText616()).Trim(), Text(StringTable.CachedText617()));
        if (account.Name.Length == 0 || !accounts.TryAdd(account.Name, account))
            throw new Failure(StringTable.CachedText628());
        return SignIn(session, account);
    }
    if (method == StringTable.CachedText632())
    {
        var account = Find(Text(StringTable.CachedText624()));
        if (account.Password != Text(StringTable.CachedText85()))
            throw new Failure(StringTable.CachedText627());
        return SignIn(session, account);
    }
    if (method == StringTable.CachedText626())
    {
        if (!tokens.TryGetValue(Text(StringTable.CachedText81()), out var account))
            throw new Failure(StringTable.CachedText607());
        session.Account = account;
        session.Token = Text(StringTable.CachedText81());
        return new JsonObject { [StringTable.CachedText82()] = account.State() };
    }
    if (method == StringTable.CachedText625())
        return new JsonObject { [StringTable.CachedText84()] = Find(Text(StringTable.CachedText622())).Id };
    if (method == StringTable.CachedText621())
        return new JsonObject { [StringTable.CachedText624()] = (tokens.TryGetValue(Text(StringTable.CachedText622()).Trim(), out var owner) ? owner : throw new Failure(StringTable.CachedText607())).Name };
    if (method == StringTable.CachedText87())
    {
        (tokens.TryGetValue(Text(StringTable.CachedText88()), out var account) ? account : throw new Failure(StringTable.CachedText607())).Password = Text(StringTable.CachedText86());
        return new JsonObject();
    }
    if (method == StringTable.CachedText83())
    {
        var account = accounts.Values.FirstOrDefault(a => a.Id == Text(StringTable.CachedText84()) && a.Email == Text(StringTable.CachedText85())) ?? throw new Failure(StringTable.CachedText628());
        account.Password = Text(StringTable.CachedText86());
        return new JsonObject();
    }
    var current = session.Account ?? throw new Failure(StringTable.CachedText628());
    if (method == StringTable.CachedText619())
    {
        current.Id = Text(StringTable.CachedText84()).Length > 0 ? Text(StringTable.CachedText84()) : current.Id;
        current.Email = Text(StringTable.CachedText85());
        return new JsonObject { [StringTable.CachedText81()] = session.Token, [StringTable.CachedText82()] = current.State() };
    }
    if (method == StringTable.CachedText629())
    {
        current.TwoFactor = (bool?)data[StringTable.CachedText630()] ?? false;
        return new JsonObject { [StringTable.CachedText631()] = current.TwoFactor };
    }
    if (method == StringTable.CachedText620())
    {
        tokens.TryRemove(session.Token!, out _);
        session.Account = null;
        return new JsonObject();
    }
    throw new Failure(StringTable.CachedText613());
}

Account Find(string name) => accounts.TryGetValue(name.Trim(), out var account) ? account : throw new Failure(StringTable.CachedText628());

JsonObject SignIn(Session session, Account account)
{
    session.Account = account;
    session.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[session.Token] = account;
    return new JsonObject { [StringTable.CachedText81()] = session.Token, [StringTable.CachedText82()] = account.State() };
}

static JsonObject Event(string name, JsonObject data) =>
    new JsonObject { [StringTable.CachedText413()] = StringTable.CachedText700() + name, [StringTable.CachedText414()] = data };

sealed class Account(string name, string password)
{
    public string Name = name;
    public string Password = password;
    public string Id = Guid.NewGuid().ToString("N");
    public string Email = "";
    public bool TwoFactor;

    public JsonObject State() => new JsonObject { [StringTable.CachedText84()] = Id, [StringTable.CachedText616()] = Name, [StringTable.CachedText85()] = Email, [StringTable.CachedText630()] = TwoFactor };
}

sealed class Session(WebSocket socket)
{
    public Account? Account;
    public string? Token;
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

    public async Task<JsonObject?> ReadAsync()
    {
        var message = new MemoryStream();
        var buffer = new byte[8192];
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    return JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray())) as JsonObject ?? new JsonObject();
            }
        }
        catch (WebSocketException)
        {
            return null;
        }
    }

    public async Task SendAsync(JsonObject frame)
    {
        await sendLock.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sendLock.Release(); }
    }
}

sealed class Failure(string code) : Exception(code)
{
    public string Code = code;
}

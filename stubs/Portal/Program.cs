// Stand-in for the GalraRen account portal, the maker's server, which cannot be had here. It serves
// the calls ApiClient makes under /api, keeps every account in one JSON state file (--state PATH,
// read at start and written after each change, so a tester can seed accounts), and mails nothing: a
// registration's 6-digit code is printed on the console and kept in the state file.
// Start: dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080 --state portal-state.json
using System.Security.Cryptography;
using System.Text.Json;
using GalraRen.Desktop.Core;

var builder = WebApplication.CreateBuilder(args);
var statePath = builder.Configuration["state"] ?? "portal-state.json";
var app = builder.Build();

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var state = File.Exists(statePath)
    ? JsonSerializer.Deserialize<PortalState>(File.ReadAllText(statePath), json)!
    : new PortalState();
var gate = new object();

void Save() => File.WriteAllText(statePath, JsonSerializer.Serialize(state, json));

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

Account? Find(string? email) =>
    state.Accounts.Find(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

string? Token(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
}

Account? Signed(HttpRequest request) =>
    Token(request) is { } token ? state.Accounts.Find(a => a.Tokens.Contains(token)) : null;

// A subscription past its expiry reads "expired", whatever status the state file gives.
AccountInfo Info(Account a) => new(a.Email,
    a.Subscription is { } s && s.ExpiresAt < DateTimeOffset.UtcNow ? s with { Status = "expired" } : a.Subscription!,
    a.SubscriptionUrl, a.CreatedAt);

IResult SignIn(Account account)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    account.Tokens.Add(token);
    Save();
    return Results.Json(new { token, account = Info(account) });
}

var api = app.MapGroup("/api");

api.MapPost("/auth/register", (Credentials body) =>
{
    lock (gate)
    {
        var email = body.Email?.Trim() ?? "";
        if (!email.Contains('@')) return Error(400, "Введите корректную почту");
        if ((body.Password ?? "").Length < 8) return Error(400, "Пароль должен быть не короче 8 символов");
        if (Find(email) is { Verified: true }) return Error(409, "Эта почта уже зарегистрирована");

        state.Accounts.RemoveAll(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        state.Accounts.Add(new Account { Email = email, Password = body.Password!, Code = code, CodeSentAt = DateTimeOffset.UtcNow });
        Save();
        Console.WriteLine($"[почта] {email}: код подтверждения {code}");
        return Results.NoContent();
    }
});

api.MapPost("/auth/verify", (Confirmation body) =>
{
    lock (gate)
    {
        var account = Find(body.Email);
        if (account is not { Verified: false } || account.Code != body.Code
            || DateTimeOffset.UtcNow - account.CodeSentAt > TimeSpan.FromMinutes(10))
            return Error(400, "Неверный или просроченный код");

        var now = DateTimeOffset.UtcNow;
        account.Verified = true;
        account.Code = null;
        account.CreatedAt = now;
        account.Subscription = new SubscriptionInfo("trial", now.AddDays(1), new Allowance(3, 100));
        return SignIn(account);
    }
});

api.MapPost("/auth/login", (Credentials body) =>
{
    lock (gate)
    {
        var account = Find(body.Email);
        return account is { Verified: true } && account.Password == body.Password
            ? SignIn(account)
            : Error(401, "Неверная почта или пароль");
    }
});

api.MapPost("/auth/logout", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Signed(request) is not { } account) return Error(401, "Сессия истекла, войдите снова");
        account.Tokens.Remove(Token(request)!);
        Save();
        return Results.NoContent();
    }
});

api.MapGet("/me", (HttpRequest request) =>
{
    lock (gate)
    {
        return Signed(request) is { } account ? Results.Json(Info(account)) : Error(401, "Сессия истекла, войдите снова");
    }
});

api.MapGet("/devices", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Signed(request) is not { } account) return Error(401, "Сессия истекла, войдите снова");
        var s = account.Subscription;
        var limit = s is null ? 0 : s.Allowance.Devices + s.ExtraDevices;
        // "devices": null in the state file sends no device list, as DevicesResponse allows.
        return Results.Json(new DevicesResponse(account.Devices?.ToArray()!, limit, account.RemovalsLeft));
    }
});

api.MapDelete("/devices/{hwid}", (string hwid, HttpRequest request) =>
{
    lock (gate)
    {
        if (Signed(request) is not { } account) return Error(401, "Сессия истекла, войдите снова");
        if (account.RemovalsLeft <= 0) return Error(409, "В этом месяце отвязок больше не осталось");
        if (account.Devices.RemoveAll(d => d.Hwid == hwid) == 0) return Error(404, "Устройство не найдено");
        account.RemovalsLeft--;
        Save();
        return Results.NoContent();
    }
});

app.Run();

/// <summary>The state file: every account, pending ones included.</summary>
sealed class PortalState
{
    public List<Account> Accounts { get; set; } = new();
}

/// <summary>
/// One account. A pending one has Verified false and its Code; a paid subscription exists only where
/// the state file says so.
/// </summary>
sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Verified { get; set; }
    public string? Code { get; set; }
    public DateTimeOffset CodeSentAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public SubscriptionInfo? Subscription { get; set; }
    public string SubscriptionUrl { get; set; } = "";
    public List<DeviceView> Devices { get; set; } = new();
    public int RemovalsLeft { get; set; } = 3;
    public List<string> Tokens { get; set; } = new();
}

sealed record Credentials(string? Email, string? Password);

sealed record Confirmation(string? Email, string? Code);

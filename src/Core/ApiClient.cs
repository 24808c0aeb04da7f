using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalraRen.Desktop.Core;

/// <summary>
/// The account portal's API. The session token is kept in memory and, when remembered, in
/// SessionStore, from which the next start reads it. Each failure is logged as an "[api]" line and
/// thrown as ApiException with a message for the user.
/// </summary>
public static class ApiClient
{
    private const string DefaultBaseUrl = "https://account-portal.example/api";
    private const string NoConnection = "Нет соединения с сервером. Проверьте интернет и попробуйте ещё раз.";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string? _token = SessionStore.Load();

    /// <summary>GALRAREN_API_URL, when set, points the client at another portal.</summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("GALRAREN_API_URL") ?? DefaultBaseUrl;

    private sealed record AuthResponse(string Token, AccountInfo Account);

    private sealed record ErrorResponse(string? Error);

    public static Task<AccountInfo> LoginAsync(string email, string password, bool remember) =>
        SignInAsync("/auth/login", new { email, password }, remember);

    /// <summary>On success the portal mails a 6-digit code for VerifyEmailAsync.</summary>
    public static Task RegisterAsync(string email, string password) =>
        SendAsync<object>(HttpMethod.Post, "/auth/register", new { email, password });

    /// <summary>A confirmed address signs in at once, and the session is remembered.</summary>
    public static Task<AccountInfo> VerifyEmailAsync(string email, string code) =>
        SignInAsync("/auth/verify", new { email, code }, remember: true);

    /// <summary>Keeps the new session's token; a session not remembered also forgets an older remembered one.</summary>
    private static async Task<AccountInfo> SignInAsync(string path, object body, bool remember)
    {
        var auth = (await SendAsync<AuthResponse>(HttpMethod.Post, path, body))!;
        _token = auth.Token;
        if (remember) SessionStore.Save(auth.Token);
        else SessionStore.Clear();
        return auth.Account;
    }

    /// <summary>The signed-in account; null without a session, with a rejected one or without a connection.</summary>
    public static async Task<AccountInfo?> GetMeAsync()
    {
        if (_token is null) return null;
        try
        {
            return await SendAsync<AccountInfo>(HttpMethod.Get, "/me");
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Ends the session on the portal when it can; the token is forgotten here either way.</summary>
    public static async Task LogoutAsync()
    {
        try
        {
            if (_token is not null) await SendAsync<object>(HttpMethod.Post, "/auth/logout");
        }
        catch (ApiException)
        {
        }
        _token = null;
        SessionStore.Clear();
    }

    public static async Task<DevicesResponse> GetDevicesAsync() =>
        (await SendAsync<DevicesResponse>(HttpMethod.Get, "/devices"))!;

    /// <summary>Uses up one of the month's removals; the portal answers 409 when none are left.</summary>
    public static Task RemoveDeviceAsync(string hwid) =>
        SendAsync<object>(HttpMethod.Delete, "/devices/" + Uri.EscapeDataString(hwid));

    /// <summary>
    /// Sends one call and reads T from the body (default for 204). A failure carries the portal's own
    /// "error" text, or a message of its own when the portal cannot be reached.
    /// </summary>
    private static async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);
        if (body is not null) request.Content = JsonContent.Create(body);
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        string message;
        try
        {
            using var response = await Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                return response.StatusCode == HttpStatusCode.NoContent
                    ? default
                    : await response.Content.ReadFromJsonAsync<T>();
            }
            message = await ReadErrorAsync(response) ?? $"Ошибка сервера ({(int)response.StatusCode})";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            LogStore.Add($"[api] {method} {path}: {e.Message}");
            throw new ApiException(NoConnection);
        }

        LogStore.Add($"[api] {method} {path}: {message}");
        throw new ApiException(message);
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            return (await response.Content.ReadFromJsonAsync<ErrorResponse>())?.Error;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/*
 * Integration tests for AccountSession and RealtimeClient that talk to a live realtime server over
 * WebSocket. Each server test opens its own connection through Connect, signs up a freshly
 * generated name so tests don't share accounts, and closes the client at the end. Each test keeps
 * the TextValue handed to AccountSession, reads the stored token from it and plants tokens in it,
 * and checks it against the client's ResumeToken and ResumeState. The last test needs no server
 * and checks the static validators.
 */
using System.Text.Json.Nodes;
using Accounts;
using App.Text;
using Audio;
using Solronia.Core;

namespace Solronia.Tests;

// Runs against the realtime stand-in (stubs/RealtimeServer) at AppSettings.Server, or REALTIME_URL.
public class AccountTests
{
    static async Task<(RealtimeClient, AccountSession, TextValue)> Connect()
    {
        // REALTIME_URL overrides the Server of a default-constructed AppSettings, so the tests can
        // target a server on another address or port.
        var url = Environment.GetEnvironmentVariable("REALTIME_URL") ?? new AppSettings().Server;
        var client = new RealtimeClient(new Uri(url), new ConnectionProfile("tests", "Tests", new() { ["os"] = new() { "linux" } }), null);
        await client.ConnectAsync();
        var holder = new TextValue();
        return (client, new AccountSession(client, holder), holder);
    }

    /// <summary>
    /// "u" plus the first ten hex digits of a new GUID gives an 11-character name that is
    /// practically never reused.
    /// </summary>
    static string NewName() => "u" + Guid.NewGuid().ToString("N")[..10];

    [Fact]
    public async Task SignUpThenSignInStoresTokenAndPushesEvent()
    {
        var (client, session, holder) = await Connect();
        var events = new List<string>();
        client.AddMessageReceived((name, data) => events.Add(name));
        var name = NewName();
        // A plain sign-up is expected to report ToggleState.Off with no scope or tag, since record
        // equality compares all three fields; it also stores a token that the later sign-in must
        // replace.
        Assert.Equal(new SignUpResult(ToggleState.Off), await session.SignUpAsync(name, "password1"));
        var first = holder.GetText();
        await session.SignInAsync(name, "password1");
        Assert.True(session.IsSignedIn);
        Assert.NotEqual(first, holder.GetText());
        Assert.Equal(holder.GetText(), client.ResumeToken);
        Assert.Equal(name, session.Claims[StringTable.CachedText616()]!.GetValue<string>());
        // Polls up to 50 times at 20 ms, about one second, because the event can arrive after
        // SignInAsync returns; exactly one event is expected across both the sign-up and the
        // sign-in.
        for (int i = 0; i < 50 && events.Count == 0; i++) await Task.Delay(20);
        Assert.Single(events);
        await client.CloseAsync();
        Assert.Equal(ConnectionState.Disconnected, client.GetState());
    }

    [Fact]
    public async Task WrongPasswordAndUnknownUserAreApiErrors()
    {
        var (client, session, holder) = await Connect();
        var name = NewName();
        await session.SignUpAsync(name, "password1");
        var wrong = await Assert.ThrowsAsync<ApiException>(() => session.SignInAsync(name, "password2"));
        Assert.Equal(StringTable.CachedText627(), wrong.Code);
        var unknown = await Assert.ThrowsAsync<ApiException>(() => session.SignInAsync(NewName(), "password1"));
        Assert.Equal(StringTable.CachedText628(), unknown.Code);
        await client.CloseAsync();
    }

    [Fact]
    public async Task RefreshKeepsKnownTokenAndClearsUnknownOne()
    {
        var (client, session, holder) = await Connect();
        await session.SignUpAsync(NewName(), "password1");
        var token = holder.GetText();
        // With ResumeToken cleared, the refresh has only the holder's token to go on; success must
        // put that same token back on the client.
        client.ResumeToken = null;
        Assert.True(await session.TryRefreshAsync());
        Assert.Equal(token, client.ResumeToken);

        // A token the server doesn't know makes the refresh fail, empties the holder and signs the
        // session out; with the holder then empty, a second refresh also returns false.
        holder.SetText("not-a-token");
        client.ResumeToken = null;
        Assert.False(await session.TryRefreshAsync());
        Assert.Null(holder.GetText());
        Assert.False(session.IsSignedIn);
        Assert.False(await session.TryRefreshAsync());
        await client.CloseAsync();
    }

    [Fact]
    public async Task LogOutClearsSessionAndForgetsToken()
    {
        var (client, session, holder) = await Connect();
        await session.SignUpAsync(NewName(), "password1");
        var token = holder.GetText();
        await session.LogOutAsync();
        Assert.False(session.IsSignedIn);
        Assert.Null(holder.GetText());
        Assert.Null(client.ResumeState);
        // Planting the old token again shows that it is no longer accepted after logout.
        holder.SetText(token);
        Assert.False(await session.TryRefreshAsync());
        await client.CloseAsync();
    }

    [Fact]
    public async Task ProfilePasswordTwoFactorAndCodeRequestsChangeTheAccount()
    {
        var (client, session, holder) = await Connect();
        var name = NewName();
        await session.SignUpAsync(name, "password1");
        // The padded name checks that surrounding spaces are ignored; the returned id must equal
        // the id claim from the sign-up.
        var id = await session.FetchUserIdAsync(" " + name + " ");
        Assert.Equal(id, session.Claims[StringTable.CachedText84()]!.GetValue<string>());
        // The padded address is expected back trimmed in the email claim.
        await session.UpdateProfileAsync(id, " me@example.org ");
        Assert.Equal("me@example.org", session.Claims[StringTable.CachedText85()]!.GetValue<string>());
        await session.ChangePasswordAsync(id, "me@example.org", "password2");
        await session.SignInAsync(name, "password2");
        // The returned flag is the new two-factor setting, so turning it on gives true and off
        // gives false.
        Assert.True(await session.SetTwoFactorAsync("me@example.org", true));
        Assert.False(await session.SetTwoFactorAsync("me@example.org", false));
        Assert.Equal(name, await session.ExchangeCodeAsync("tests", " " + holder.GetText() + " ", "http://127.0.0.1/", "v"));
        // The sign-in with the third password confirms that the reset took effect.
        await session.RequestPasswordResetAsync(holder.GetText(), "password3");
        await session.SignInAsync(name, "password3");
        await client.CloseAsync();
    }

    [Fact]
    public async Task DroppedConnectionReconnectsAndResumes()
    {
        var (client, session, holder) = await Connect();
        // With a single 50 ms backoff delay, the reconnect is expected well within the ten-second
        // wait below.
        client.SetBackoffDelays(new[] { 50 });
        await session.SignUpAsync(NewName(), "password1");
        var states = new List<ConnectionState>();
        var resumed = new TaskCompletionSource<bool>();
        // The handlers are added after the sign-up, so only the changes caused by the dropped
        // connection are recorded.
        client.AddStateChanged(states.Add);
        client.AddConnectionChanged(r => resumed.TrySetResult(r));
        // Drops the connection; a ConnectionChanged value of true is then awaited.
        await client.ReleaseConnectionAsync();
        Assert.True(await resumed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(await client.WaitForConnectedAsync(TimeSpan.FromSeconds(5)));
        // Exactly Reconnecting then Connected must be seen, with no Disconnected state in between.
        Assert.Equal(new[] { ConnectionState.Reconnecting, ConnectionState.Connected }, states);
        // A request made after the reconnect must still succeed on the same session.
        Assert.True(await session.SetTwoFactorAsync("x", true));
        await client.CloseAsync();
    }

    [Fact]
    public void ValidatorsReturnNullOnlyForValidInput()
    {
        // Each validator returns a message key for bad input and null for valid input; a blank
        // email and an email that fails the format check give different keys.
        Assert.Equal(StringTable.CachedText74(), AccountSession.ValidateEmailFormat(" "));
        Assert.Equal(StringTable.CachedText73(), AccountSession.ValidateEmailFormat("no match"));
        Assert.Null(AccountSession.ValidateEmailFormat(StringTable.CachedText89()));
        Assert.Equal(StringTable.CachedText75(), AccountSession.ValidatePassword("short"));
        Assert.Equal(StringTable.CachedText76(), AccountSession.ValidatePassword(new string('x', 257)));
        // A password equal to the second argument apart from letter case gets its own key.
        Assert.Equal(StringTable.CachedText77(), AccountSession.ValidatePassword("Secret123", "secret123"));
        Assert.Null(AccountSession.ValidatePassword("Secret123"));
        Assert.Equal(StringTable.CachedText78(), AccountSession.ValidateNickname("x"));
        Assert.Null(AccountSession.ValidateNickname(" " + StringTable.CachedText90() + " "));
        Assert.Equal(StringTable.CachedText79(), AccountSession.ValidatePhone("1"));
        // The confirmation is case-sensitive, so "a" and "A" don't match.
        Assert.Equal(StringTable.CachedText80(), AccountSession.ValidatePasswordConfirmation("a", "A"));
        Assert.Null(AccountSession.ValidatePasswordConfirmation("a", "a"));
    }
}

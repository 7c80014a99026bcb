/*
 * Wraps a RealtimeClient to run account requests, keeping its resume token and claims state in
 * step with a text holder. Requests that return a session (sign-in, sign-up with no pending step,
 * profile update) pass the response to ApplySession. ApplySession sets the client's token and
 * state and writes the token to the holder. TryRefreshAsync reads that held token back when the
 * client has none, so the session can be resumed. The static validators need no session and return
 * null for valid input or a message string otherwise.
 */
using System;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Audio;

namespace Accounts
{
    public sealed class AccountSession
    {
        /// <summary>
        /// These patterns are built once from string-table text and shared by every instance.
        /// </summary>
        private static readonly Regex EmailPattern = new Regex(StringTable.CachedText89());

        private static readonly Regex NicknamePattern = new Regex(StringTable.CachedText90());

        private static readonly Regex PhonePattern = new Regex(StringTable.CachedText91());

        private readonly RealtimeClient _client;

        private readonly ITextHolder _tokenStore;

        public AccountSession(RealtimeClient client, ITextHolder tokenStore)
        {
            _client = client;
            _tokenStore = tokenStore;
        }

        public JsonObject Claims => _client.ResumeState;

        /// <summary>
        /// Both token and state must be set. A refresh failure clears only the token, so this
        /// becomes false while Claims still returns the old state.
        /// </summary>
        public bool IsSignedIn => _client.ResumeToken != null && _client.ResumeState != null;

        /// <summary>
        /// Null, empty or whitespace-only input gets its own message, separate from the one for a
        /// pattern mismatch.
        /// </summary>
        public static string ValidateEmailFormat(string email)
        {
            if (!string.IsNullOrWhiteSpace(email))
            {
                if (!EmailPattern.IsMatch(email))
                {
                    return StringTable.CachedText73();
                }
                return null;
            }
            return StringTable.CachedText74();
        }

        /// <summary>
        /// Accepts 8 to 256 characters inclusive. The other value is compared ignoring case only
        /// when it is non-empty, so "Secret123" against "secret123" is rejected, while the default
        /// empty value skips the check. The password must not be null.
        /// </summary>
        public static string ValidatePassword(string password, string other = "")
        {
            if (password.Length < 8)
            {
                return StringTable.CachedText75();
            }
            if (password.Length > 256)
            {
                return StringTable.CachedText76();
            }
            if (other.Length > 0 && string.Equals(password, other, StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.CachedText77();
            }
            return null;
        }

        public static string ValidateNickname(string nickname)
        {
            // The input is trimmed before matching, so " abc " is tested as "abc"; the caller's
            // value is not changed.
            if (!NicknamePattern.IsMatch(nickname.Trim()))
            {
                return StringTable.CachedText78();
            }
            return null;
        }

        public static string ValidatePhone(string phone)
        {
            if (!PhonePattern.IsMatch(phone.Trim()))
            {
                return StringTable.CachedText79();
            }
            return null;
        }

        public static string ValidatePasswordConfirmation(string password, string confirmation)
        {
            // This comparison is exact and case-sensitive, unlike the case-insensitive check in
            // ValidatePassword.
            if (password != confirmation)
            {
                return StringTable.CachedText80();
            }
            return null;
        }

        /// <summary>
        /// The token is written to the holder after the client is updated, so the held value
        /// matches the in-memory one. TryRefreshAsync falls back to that held copy when the client
        /// token is null.
        /// </summary>
        private void ApplySession(JsonObject response)
        {
            _client.ResumeToken = JsonNodeExtensions.GetString(response, StringTable.CachedText81(), StringTable.CachedText3());
            _client.ResumeState = JsonNodeExtensions.GetObject(response, StringTable.CachedText82());
            _tokenStore.SetText(_client.ResumeToken);
        }

        /// <summary>
        /// Trims only the code and returns a string from the response; the session is left
        /// untouched.
        /// </summary>
        public async Task<string> ExchangeCodeAsync(string clientId, string code, string redirectUri, string verifier)
        {
            JsonObject response = await _client.SendRequestAsync(StringTable.CachedText621(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[4]
            {
                (StringTable.CachedText421(), clientId),
                (StringTable.CachedText622(), code.Trim()),
                (StringTable.CachedText617(), redirectUri),
                (StringTable.CachedText623(), verifier)
            }), CancellationToken.None);
            return JsonNodeExtensions.GetString(response, StringTable.CachedText624(), StringTable.CachedText3());
        }

        public async Task SignInAsync(string identifier, string secret)
        {
            JsonObject response = await _client.SendRequestAsync(StringTable.CachedText632(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[2]
            {
                (StringTable.CachedText624(), identifier),
                (StringTable.CachedText85(), secret.Trim())
            }), CancellationToken.None);
            ApplySession(response);
        }

        public async Task<SignUpResult> SignUpAsync(string username, string password)
        {
            JsonObject response = await _client.SendRequestAsync(StringTable.CachedText615(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[2]
            {
                (StringTable.CachedText616(), username.Trim()),
                (StringTable.CachedText617(), password)
            }), CancellationToken.None);
            // A value under this key means another step is pending. In that case no session is
            // applied, and two response strings are returned with ToggleState.On. Otherwise the
            // session is stored and the result carries Off with nulls.
            if (JsonNodeExtensions.HasValue(response, StringTable.CachedText618()))
            {
                return new SignUpResult(ToggleState.On, JsonNodeExtensions.GetString(response, StringTable.CachedText618(), StringTable.CachedText3()), JsonNodeExtensions.GetString(response, StringTable.CachedText561(), StringTable.CachedText3()));
            }
            ApplySession(response);
            return new SignUpResult(ToggleState.Off, null, null);
        }

        public async Task UpdateProfileAsync(string name, string email)
        {
            JsonObject response = await _client.SendRequestAsync(StringTable.CachedText619(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[2]
            {
                (StringTable.CachedText84(), name),
                (StringTable.CachedText85(), email.Trim())
            }), CancellationToken.None);
            // The response replaces the whole session, including the token, exactly as a sign-in
            // does.
            ApplySession(response);
        }

        public async Task<bool> TryRefreshAsync()
        {
            // Prefers the client's in-memory token and falls back to the holder. A null or empty
            // token returns false without sending any request.
            string token = _client.ResumeToken ?? _tokenStore.GetText();
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            try
            {
                JsonObject response = await _client.SendRequestAsync(StringTable.CachedText626(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[1]
                {
                    (StringTable.CachedText81(), token)
                }), CancellationToken.None);
                // On success the token is kept as sent and only the state is replaced; the holder
                // is not written here.
                _client.ResumeToken = token;
                _client.ResumeState = JsonNodeExtensions.GetObject(response, StringTable.CachedText82());
                return true;
            }
            catch (ApiException ex) when (ex.Code == StringTable.CachedText607() || ex.Code == StringTable.CachedText627() || ex.Code == StringTable.CachedText628())
            {
                _tokenStore.SetText(null);
                _client.ResumeToken = null;
                if (ex.Code != StringTable.CachedText607())
                {
                    throw;
                }
                return false;
            }
        }

        public async Task<string> FetchUserIdAsync(string handle)
        {
            // Trims the handle and returns the string under the same key that ChangePasswordAsync
            // and UpdateProfileAsync send as their first field.
            JsonObject response = await _client.SendRequestAsync(StringTable.CachedText625(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[1]
            {
                (StringTable.CachedText622(), handle.Trim())
            }), CancellationToken.None);
            return JsonNodeExtensions.GetString(response, StringTable.CachedText84(), StringTable.CachedText3());
        }

        public Task ChangePasswordAsync(string userId, string email, string password)
        {
            // Returns the request task directly without awaiting it; no session state changes
            // here.
            return _client.SendRequestAsync(StringTable.CachedText83(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[3]
            {
                (StringTable.CachedText84(), userId),
                (StringTable.CachedText85(), email.Trim()),
                (StringTable.CachedText86(), password)
            }), CancellationToken.None);
        }

        public async Task LogOutAsync()
        {
            // An ApiException from the server is swallowed so that local state is still cleared.
            // Any other exception type propagates and skips ClearSession.
            try
            {
                await _client.SendRequestAsync(StringTable.CachedText620(), null, CancellationToken.None);
            }
            catch (ApiException)
            {
            }
            ClearSession();
        }

        /// <summary>
        /// Clears the token, the state and the held token together, unlike the refresh failure
        /// path, which keeps ResumeState.
        /// </summary>
        public void ClearSession()
        {
            _client.ResumeToken = null;
            _client.ResumeState = null;
            _tokenStore.SetText(null);
        }

        public Task RequestPasswordResetAsync(string code, string password)
        {
            return _client.SendRequestAsync(StringTable.CachedText87(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[2]
            {
                (StringTable.CachedText88(), code),
                (StringTable.CachedText86(), password)
            }), CancellationToken.None);
        }

        public async Task<bool> SetTwoFactorAsync(string address, bool enabled)
        {
            JsonObject response = await _client.SendRequestAsync(StringTable.CachedText629(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[2]
            {
                (StringTable.CachedText617(), address),
                (StringTable.CachedText630(), enabled)
            }), CancellationToken.None);
            // The response flag is returned as is; nothing in the session is updated here,
            // whatever value enabled had.
            return JsonNodeExtensions.GetBool(response, StringTable.CachedText631(), false);
        }
    }
}

// Stands in for the NorreRo host: site member accounts (a plain sign-in stand-in: e-mail and password,
// PBKDF2 hashes, session cookies), and the host events its member actions raise.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Host;

/// <summary>All member accounts and signed-in sessions of this run.</summary>
public sealed class MemberStore
{
    sealed record Entry(MemberAccount Account, byte[] Salt, byte[] Hash);

    readonly Dictionary<long, Entry> _accounts = new();
    readonly Dictionary<string, long> _sessions = new();
    long _nextId = 1;

    public const string Cookie = "nr_member";

    static byte[] HashOf(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public MemberCreateResult Create(string email, string password, string displayName)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        if (email.Length < 3 || !email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
            return new(MemberCreateStatus.InvalidEmail, null);
        if ((password ?? "").Length < 8) return new(MemberCreateStatus.InvalidPassword, null);
        lock (_accounts)
        {
            if (_accounts.Values.Any(a => a.Account.Email == email)) return new(MemberCreateStatus.EmailTaken, null);
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new MemberAccount(_nextId++, email, string.IsNullOrWhiteSpace(displayName) ? email : displayName.Trim(),
                DateTime.UtcNow, true, true);
            _accounts[account.Id] = new(account, salt, HashOf(password!, salt));
            return new(MemberCreateStatus.Success, account);
        }
    }

    public MemberAccount? Find(long id)
    {
        lock (_accounts) return _accounts.TryGetValue(id, out var e) ? e.Account : null;
    }

    public MemberAccount? Check(string email, string password)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        Entry? e;
        lock (_accounts) e = _accounts.Values.FirstOrDefault(a => a.Account.Email == email);
        if (e is null || !e.Account.IsActive) return null;
        return CryptographicOperations.FixedTimeEquals(HashOf(password ?? "", e.Salt), e.Hash) ? e.Account : null;
    }

    public bool ChangePassword(long id, string current, string next)
    {
        if ((next ?? "").Length < 8) return false;
        lock (_accounts)
        {
            if (!_accounts.TryGetValue(id, out var e)) return false;
            if (!CryptographicOperations.FixedTimeEquals(HashOf(current ?? "", e.Salt), e.Hash)) return false;
            var salt = RandomNumberGenerator.GetBytes(16);
            _accounts[id] = e with { Salt = salt, Hash = HashOf(next!, salt) };
            return true;
        }
    }

    public bool Delete(long id)
    {
        lock (_accounts)
        {
            foreach (var s in _sessions.Where(s => s.Value == id).Select(s => s.Key).ToList()) _sessions.Remove(s);
            return _accounts.Remove(id);
        }
    }

    public string StartSession(long id)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (_accounts) _sessions[token] = id;
        return token;
    }

    public void EndSession(string? token)
    {
        if (token is null) return;
        lock (_accounts) _sessions.Remove(token);
    }

    public PluginMember? FromSession(string? token)
    {
        if (token is null) return null;
        lock (_accounts)
        {
            if (!_sessions.TryGetValue(token, out var id) || !_accounts.TryGetValue(id, out var e)) return null;
            var a = e.Account;
            return new PluginMember(a.Id, a.Email, a.DisplayName, a.Email);
        }
    }
}

/// <summary>The members service as a plug-in call sees it: signing in and out acts on the current visitor's cookie.</summary>
sealed class HostMembers(PluginHost host, HostContext ctx) : IPluginMembers
{
    public Task<MemberAccount?> FindAsync(long id, CancellationToken ct = default) => Task.FromResult(host.Members.Find(id));

    public async Task<MemberCreateResult> CreateAsync(string email, string password, string displayName, CancellationToken ct = default)
    {
        var r = host.Members.Create(email, password, displayName);
        if (r.Account is { } a)
            await ctx.Events.EmitAsync("host.member.confirmed", new JsonObject { ["id"] = a.Id, ["email"] = a.Email }, ct);
        return r;
    }

    public Task SignInAsync(MemberAccount account, bool persistent, CancellationToken ct = default)
    {
        var http = ctx.Http ?? throw new InvalidOperationException("Signing in needs a visitor's request.");
        var token = host.Members.StartSession(account.Id);
        http.Response.Cookies.Append(MemberStore.Cookie, token, new CookieOptions
        {
            HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/",
            MaxAge = persistent ? TimeSpan.FromDays(30) : null,
        });
        ctx.Member = host.Members.FromSession(token);
        return Task.CompletedTask;
    }

    public Task SignOutAsync(CancellationToken ct = default)
    {
        var http = ctx.Http ?? throw new InvalidOperationException("Signing out needs a visitor's request.");
        host.Members.EndSession(http.Request.Cookies[MemberStore.Cookie]);
        http.Response.Cookies.Delete(MemberStore.Cookie, new CookieOptions { Path = "/" });
        ctx.Member = null;
        return Task.CompletedTask;
    }

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        var a = host.Members.Find(id);
        if (a is null) return;
        await ctx.Events.EmitAsync("host.member.erase", new JsonObject { ["id"] = id, ["email"] = a.Email }, ct);
        host.Members.Delete(id);
    }

    public Task<bool> ChangePasswordAsync(long id, string currentPassword, string newPassword, CancellationToken ct = default) =>
        Task.FromResult(host.Members.ChangePassword(id, currentPassword, newPassword));
}

// Plain stand-in for the Symeren sign-in service: the routes Symeren.Client calls, state in memory,
// RS256 JWTs (sub, name, exp) signed with a key made at start and published at /.well-known/jwks.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Symeren.Client.Models;
using Symeren.Cryptography;

namespace SymerenServer;

/// <summary>
/// Builds the stand-in's web application from its command line (the host's own options plus
/// --key, --name and --token-lifetime).
/// </summary>
public static class SignInService
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // AccessKey has no pinned JSON names and the client reads it case-sensitively.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var state = new SignInState(TimeSpan.FromSeconds(builder.Configuration.GetValue("token-lifetime", 3600)));
        if (builder.Configuration["key"] is { } keyPath)
        {
            state.AddUser(builder.Configuration["name"] ?? "user1", File.ReadAllText(keyPath));
        }

        var app = builder.Build();
        app.MapPost("/auth/challenge", (CodeChallangeRequest request) =>
            state.Challenge(request.Fingerprint) is { } challenge ? Results.Ok(challenge) : Results.NotFound());
        app.MapPost("/auth/solve", (CodeChallengeResult request, HttpRequest http) =>
            state.Solve(request) is { } user ? Results.Ok(state.Code(user, Issuer(http))) : Results.Unauthorized());
        app.MapGet("/auth/refresh", (HttpRequest http) =>
            Authorized(state, http, user => Results.Ok(state.Code(user, Issuer(http)))));
        app.MapGet("/user", (HttpRequest http) => Authorized(state, http, Results.Ok));
        app.MapGet("/user/keys", (HttpRequest http) => Authorized(state, http, user => Results.Ok(state.Keys(user.Id))));
        app.MapPost("/user/key/create", (CreatePublicKeyRequestBody request, HttpRequest http) =>
            Authorized(state, http, user => state.AddKey(user.Id, request.Name, request.PublicKey) ? Results.Ok() : Results.BadRequest()));
        app.MapPost("/user/key/destroy", (DestroyPublicKeyRequestBody request, HttpRequest http) =>
            Authorized(state, http, user => state.RemoveKey(user.Id, request.Id) ? Results.Ok() : Results.NotFound()));
        app.MapPost("/admin/initialize", (InitializeRequestBody request) =>
            state.Initialize(request.Name, request.PublicKey) is { } user ? Results.Ok(user) : Results.Conflict());
        app.MapGet("/admin/users", (HttpRequest http) => Authorized(state, http, _ => Results.Ok(state.Users())));
        app.MapPost("/admin/create", (CreateUserRequestBody request, HttpRequest http) =>
            Authorized(state, http, _ => state.AddUser(request.Name, request.PublicKey) is not null ? Results.Ok() : Results.BadRequest()));
        app.MapPost("/admin/destroy", (DestroyUserRequestBody request, HttpRequest http) =>
            Authorized(state, http, _ => state.RemoveUser(request.Id) ? Results.Ok() : Results.NotFound()));
        app.MapGet("/health/readyz", () => Results.Ok("ready"));
        app.MapGet("/.well-known/openid-configuration", (HttpRequest http) => Results.Json(new
        {
            issuer = Issuer(http),
            jwks_uri = Issuer(http) + "/.well-known/jwks.json",
            id_token_signing_alg_values_supported = new[] { "RS256" },
            symeren = true,
        }));
        app.MapGet("/.well-known/jwks.json", () => Results.Json(state.Jwks()));
        return app;
    }

    private static string Issuer(HttpRequest http) => $"{http.Scheme}://{http.Host}{http.PathBase}";

    private static async Task<IResult> Authorized(SignInState state, HttpRequest http, Func<User, IResult> action) =>
        await state.CallerAsync(http.Headers.Authorization.ToString(), Issuer(http)) is { } user
            ? action(user)
            : Results.Unauthorized();
}

internal sealed class SignInState(TimeSpan tokenLifetime)
{
    private sealed record StoredKey(AccessKey Key, string UserId, string PublicKey);

    private readonly Lock _lock = new();
    private readonly List<User> _users = [];
    private readonly List<StoredKey> _keys = [];
    private readonly ConcurrentDictionary<string, (string Fingerprint, string Message)> _challenges = new();
    private readonly RsaSecurityKey _signingKey = new(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
    private readonly JsonWebTokenHandler _tokens = new();

    public CodeChallenge? Challenge(string fingerprint)
    {
        if (FindKey(fingerprint) is null) return null;
        var challenge = new CodeChallenge(Guid.NewGuid().ToString("N"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        _challenges[challenge.Nonce] = (fingerprint, challenge.Message);
        return challenge;
    }

    /// <summary>
    /// The user whose registered key made the PKCS#1 SHA-256 signature over the issued message, or null.
    /// </summary>
    public User? Solve(CodeChallengeResult result)
    {
        if (!_challenges.TryRemove(result.Nonce, out var issued) || issued != (result.Fingerprint, result.Message)
            || FindKey(result.Fingerprint) is not { } key)
        {
            return null;
        }

        var verifier = new CryptoProvider(Key.CreateFromString(key.PublicKey));
        var valid = verifier.Verify(Convert.FromBase64String(result.Message), Convert.FromBase64String(result.Signed));
        lock (_lock) return valid ? _users.FirstOrDefault(u => u.Id == key.UserId) : null;
    }

    public CodeResult Code(User user, string issuer) => new(user, _tokens.CreateToken(new SecurityTokenDescriptor
    {
        Issuer = issuer,
        Claims = new Dictionary<string, object> { ["sub"] = user.Id, ["name"] = user.Name },
        Expires = DateTime.UtcNow + tokenLifetime,
        SigningCredentials = new SigningCredentials(_signingKey, SecurityAlgorithms.RsaSha256),
    }));

    /// <summary>
    /// The existing user named by a valid bearer token of this issuer, or null.
    /// </summary>
    public async Task<User?> CallerAsync(string authorization, string issuer)
    {
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var result = await _tokens.ValidateTokenAsync(authorization["Bearer ".Length..], new TokenValidationParameters
        {
            ValidIssuer = issuer,
            ValidateAudience = false,
            IssuerSigningKey = _signingKey,
        });
        if (!result.IsValid || result.SecurityToken is not JsonWebToken token) return null;
        lock (_lock) return _users.FirstOrDefault(u => u.Id == token.Subject);
    }

    public object Jwks()
    {
        var parameters = _signingKey.Rsa.ExportParameters(false);
        return new
        {
            keys = new[]
            {
                new
                {
                    kty = "RSA", use = "sig", alg = "RS256", kid = _signingKey.KeyId,
                    n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent),
                },
            },
        };
    }

    public User? Initialize(string name, string publicKey)
    {
        lock (_lock) return _users.Count == 0 ? AddUser(name, publicKey) : null;
    }

    public User? AddUser(string name, string publicKey)
    {
        var user = new User(Guid.NewGuid().ToString("N"), name);
        lock (_lock)
        {
            _users.Add(user);
            if (AddKey(user.Id, "default", publicKey)) return user;
            _users.Remove(user);
            return null;
        }
    }

    public bool RemoveUser(string id)
    {
        lock (_lock)
        {
            _keys.RemoveAll(k => k.UserId == id);
            return _users.RemoveAll(u => u.Id == id) > 0;
        }
    }

    public List<User> Users()
    {
        lock (_lock) return [.. _users];
    }

    /// <summary>
    /// Registers an OpenSSH RSA public key line; false when it does not parse or is already registered.
    /// </summary>
    public bool AddKey(string userId, string name, string publicKey)
    {
        string fingerprint;
        try
        {
            fingerprint = Key.CreateFromString(publicKey.Trim()) is RsaPublicKey key
                ? new CryptoProvider(key).Fingerprint
                : throw new NotSupportedException("not a public key");
        }
        catch (Exception)
        {
            return false;
        }

        lock (_lock)
        {
            if (FindKey(fingerprint) is not null) return false;
            _keys.Add(new StoredKey(new AccessKey(Guid.NewGuid().ToString("N"), name, fingerprint, DateTime.UtcNow), userId, publicKey.Trim()));
            return true;
        }
    }

    public bool RemoveKey(string userId, string keyId)
    {
        lock (_lock) return _keys.RemoveAll(k => k.UserId == userId && k.Key.Id == keyId) > 0;
    }

    public List<AccessKey> Keys(string userId)
    {
        lock (_lock) return [.. _keys.Where(k => k.UserId == userId).Select(k => k.Key)];
    }

    private StoredKey? FindKey(string fingerprint)
    {
        lock (_lock) return _keys.FirstOrDefault(k => k.Key.Fingerprint == fingerprint);
    }
}

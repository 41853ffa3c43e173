// Stand-in for the Charon chat server: a small working replacement with all state in memory. It serves
// the Hermes socket at /socket/board, GET /auth/discovery (naming the sign-in issuer given by --issuer)
// and the blob routes (upload tickets, PUT upload, redirecting downloads).
// Start: dotnet run --project stubs/CharonServer -- --urls http://127.0.0.1:5070 --issuer http://127.0.0.1:5071
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using Evlatia.Charon.Client.Serialization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace CharonServer;

public static class Program
{
    /// <summary>The JSON rules of the Hermes wire, shared with the client.</summary>
    internal static readonly JsonSerializerOptions Json = new HermesJsonSerializer().Options;

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server from the command line (<c>--urls</c>, <c>--issuer URL</c>); the caller starts it.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var issuer = builder.Configuration["issuer"] ?? throw new InvalidOperationException("--issuer URL is required.");
        var app = builder.Build();
        var state = new ServerState();
        app.UseWebSockets();

        app.MapGet("/auth/discovery", () => Results.Json(new { issuer }));

        app.Map("/socket/board", async (HttpContext context) =>
        {
            if (ReadToken(Bearer(context.Request)) is not { } claims)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
            var session = new HermesSession(socket, state, claims.Sub, BaseUrl(context.Request), context.Request.Host.Value ?? "");
            await session.RunAsync(claims.Name, stop.Token);
        });

        app.MapPost("/blobs/attachments/prepare", (HttpRequest request, JsonElement body) =>
        {
            if (ReadToken(Bearer(request)) is null)
                return Results.Unauthorized();
            lock (state.Gate)
                return Results.Json(state.PrepareUpload(BaseUrl(request), "attachments", HermesSession.ReadPrepareRequest(body)), Json);
        });

        app.MapPut("/blobs/upload/{id}", async (string id, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            lock (state.Gate)
            {
                if (!state.Blobs.TryGetValue(id, out var blob))
                    return Results.NotFound();
                blob.Data = body.ToArray();
            }
            return Results.Ok();
        });

        IResult RedirectToRaw(string id, HttpRequest request)
        {
            if (ReadToken(Bearer(request)) is null)
                return Results.Unauthorized();
            lock (state.Gate)
                if (state.Blobs.GetValueOrDefault(id)?.Data is null)
                    return Results.NotFound();
            return Results.Redirect($"{BaseUrl(request)}/blobs/raw/{id}");
        }
        app.MapGet("/blobs/attachments/{id}", RedirectToRaw);
        app.MapGet("/blobs/avatars/{id}", RedirectToRaw);

        app.MapMethods("/blobs/raw/{id}", ["GET", "HEAD"], (string id, HttpResponse response) =>
        {
            Blob? blob;
            lock (state.Gate)
                blob = state.Blobs.GetValueOrDefault(id);
            if (blob?.Data is null)
                return Results.NotFound();
            var name = blob.FileName ?? id;
            if (!ContentTypes.TryGetContentType(name, out var contentType))
                contentType = "application/octet-stream";
            var disposition = new ContentDispositionHeaderValue("inline");
            disposition.SetHttpFileName(name);
            response.Headers.ContentDisposition = disposition.ToString();
            return Results.Bytes(blob.Data, contentType);
        });

        return app;
    }

    /// <summary>
    /// The sub and name of an unexpired JWT, or null. The signature is not checked: the stand-in
    /// trusts its sign-in issuer.
    /// </summary>
    internal static (string Sub, string Name)? ReadToken(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return null;
        JwtSecurityToken jwt;
        try
        {
            jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
        }
        catch (ArgumentException)
        {
            return null;
        }
        if (string.IsNullOrEmpty(jwt.Subject) || (jwt.ValidTo != DateTime.MinValue && jwt.ValidTo < DateTime.UtcNow))
            return null;
        return (jwt.Subject, jwt.Claims.FirstOrDefault(c => c.Type == "name")?.Value ?? jwt.Subject);
    }

    private static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}

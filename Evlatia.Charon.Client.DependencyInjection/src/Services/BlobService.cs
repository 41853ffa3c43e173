/*
 * Talks to the server's blob endpoints over HTTP. It authenticates each request with the bearer
 * token of the currently connected principal. An upload is prepared by posting the file size and
 * optional name, and the reply is turned into a ticket that also carries a blob id. A download URL
 * is fetched with redirects disabled, and the redirect target is returned instead of the file.
 * Every public call goes through BuildRequest, so each one throws before any network traffic while
 * no principal is connected.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Evlatia.Charon.Client.DependencyInjection.Configuration;
using Evlatia.Charon.Client.DependencyInjection.Contracts;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Services;

internal sealed class BlobService : IBlobService
{
    private readonly IHttpClientFactory mHttpClientFactory;
    private readonly IAuthenticatedClientWsClientProvider mAuthenticatedClientWsClientProvider;
    private readonly EvlatiaClientConfiguration mConfiguration;

    public BlobService(
        IHttpClientFactory httpClientFactory,
        IAuthenticatedClientWsClientProvider clientProvider,
        EvlatiaClientConfiguration configuration)
    {
        mHttpClientFactory                = httpClientFactory;
        mAuthenticatedClientWsClientProvider = clientProvider;
        mConfiguration                    = configuration;
    }

    public async Task<AttachmentUploadTicket> PrepareAttachmentUploadAsync(
        long fileSizeBytes, string? fileName = null, CancellationToken cancellationToken = default)
    {
        // BuildRequest runs first, so a missing token fails before an HTTP client is created.
        using var request = BuildRequest(HttpMethod.Post, "blobs/attachments/prepare");
        request.Content = JsonContent.Create(new PrepareUploadRequest(fileSizeBytes, fileName));

        using var http = mHttpClientFactory.CreateClient("EvlatiaCharon");
        using var response = await http.SendAsync(request, cancellationToken);
        // Any non-2xx status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();

        // A body that deserializes to null, such as the JSON literal null, is reported as an empty
        // response.
        var body = await response.Content.ReadFromJsonAsync<PrepareUploadResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Server returned an empty response.");

        // The blob id is not sent as its own field. It is taken from the last path segment of the
        // stable URL.
        return new AttachmentUploadTicket(
            BlobId:          ExtractBlobId(body.StableUrl),
            StableUrl:       body.StableUrl,
            UploadUrl:       body.UploadUrl,
            Method:          body.Method,
            RequiredHeaders: body.RequiredHeaders);
    }

    public async Task<string> GetAttachmentDownloadUrlAsync(
        string blobId, CancellationToken cancellationToken = default)
    {
        using var request = BuildRequest(HttpMethod.Get, $"blobs/attachments/{blobId}");

        using var http = mHttpClientFactory.CreateClient("EvlatiaCharonNoRedirect");
        // Only the status and Location header are used, so the call returns once headers arrive
        // and does not wait for a body.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // Handles 301, 302, 307 and 308. Their Location header is the download URL handed back to
        // the caller.
        if (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Redirect
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
        {
            return response.Headers.Location?.ToString()
                ?? throw new InvalidOperationException("Redirect response contained no Location header.");
        }

        // A non-2xx status throws HttpRequestException here. A 2xx without a redirect still counts
        // as a protocol error and throws on the next line.
        response.EnsureSuccessStatusCode();
        throw new InvalidOperationException("Expected a redirect response from the download endpoint.");
    }

    private HttpRequestMessage BuildRequest(HttpMethod method, string relativeUrl)
    {
        var token = mAuthenticatedClientWsClientProvider.CurrentPrincipal?.Token
            ?? throw new InvalidOperationException("Cannot perform operations while disconnected.");

        // Trimming the trailing slash keeps exactly one separator. A base ending in "/api/" plus
        // "blobs/attachments/prepare" gives ".../api/blobs/attachments/prepare".
        var request = new HttpRequestMessage(method, $"{mConfiguration.ClientOptions.BaseUri.ToString().TrimEnd('/')}/{relativeUrl}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// For a stable URL ending in "/attachments/abc", the result is "abc".
    /// </summary>
    private static string ExtractBlobId(string stableUrl)
        => stableUrl.Split('/').Last();
}

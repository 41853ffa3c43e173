/*
 * Declares setup with a ClientWsClient and cancellation token, plus a synchronous Reset.
 */
namespace Evlatia.Charon.Client.DependencyInjection.Services;

interface IEvlatiaService
{
    Task InitializeAsync(ClientWsClient client, CancellationToken cancellationToken);

    void Reset();
}

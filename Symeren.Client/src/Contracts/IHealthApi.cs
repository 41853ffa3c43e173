/*
 * Public contract for checking whether the server reports itself ready.
 */
namespace Symeren.Client.Contracts;

public interface IHealthApi
{
    Task<bool> IsHealthyAsync();
}

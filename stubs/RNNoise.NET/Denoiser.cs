// Stand-in for RNNoise.NET's Denoiser (the RNNoise noise suppressor; no served package does this):
// it leaves the samples as they are. Only the members Pnyx calls.
namespace RNNoise.NET;

public sealed class Denoiser : IDisposable
{
    /// <summary>Denoises the samples in place and returns how many it processed.</summary>
    public int Denoise(Span<float> buffer, bool finish = true) => buffer.Length;

    public void Dispose() { }
}

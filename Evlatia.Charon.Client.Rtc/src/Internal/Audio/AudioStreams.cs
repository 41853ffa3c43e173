/*
 * Moves 16-bit mono audio at 48 kHz, in blocks of 480 frames (10 ms), between PortAudio devices
 * and LiveKit. PortAudioCaptureStream reads a microphone and optionally denoises it with RNNoise.
 * It then measures RMS level, applies a hold-and-fade noise gate and pushes each block into a
 * LiveKit AudioSource. PortAudioLoopbackStream runs the same chain on a full-duplex stream and
 * writes the result straight to an output device. PortAudioPlaybackStream pulls mixed frames from
 * an AudioMixer and applies a master volume; VolumedAudioStream scales a remote stream's frames as
 * they are read. Settings live in volatile fields that callers write and the PortAudio callback
 * thread reads.
 */
using PortAudioSharp;
using RNNoise.NET;

namespace Evlatia.Charon.Client.Rtc.Internal.Audio
{
    internal sealed class PortAudioCaptureStream : System.IDisposable
    {
        private const int SampleRate = 48000;
        private const int Channels = 1;
        /// <summary>
        /// 480 frames at 48000 Hz is 10 ms per callback, and the gate counters below count these
        /// blocks.
        /// </summary>
        private const int FramesPerBuffer = 480;

        /// <summary>
        /// Gate timing in 10 ms blocks. Once the level drops below the threshold, the gate stays
        /// fully open for 15 blocks (150 ms), then fades over 8 more (80 ms).
        /// </summary>
        private const int HoldFrames = 15;
        private const int ReleaseFrames = 8;

        private readonly LiveKit.Rtc.AudioSource _audioSource;
        private PortAudioSharp.Stream? _stream;
        /// <summary>
        /// RMS of the last block on a 0..1 full-scale range; the callback writes it and callers
        /// read it for metering.
        /// </summary>
        private volatile float _inputLevel;

        /// <summary>
        /// Zero turns the gate off. The setter clamps to 0..1, so the threshold is on the same
        /// scale as InputLevel.
        /// </summary>
        private volatile float _gateThreshold;
        /// <summary>
        /// Both counters are read and written only inside the callback.
        /// </summary>
        private int _holdFramesLeft;
        private int _releaseFramesLeft;

        /// <summary>
        /// Created on the first enable and kept after a disable, so toggling does not recreate it;
        /// Dispose releases it.
        /// </summary>
        private Denoiser? _denoiser;
        private volatile bool _noiseSuppressionEnabled;

        public float InputLevel => this._inputLevel;

        public float GateThreshold
        {
            get => this._gateThreshold;
            set => this._gateThreshold = System.Math.Clamp(value, 0f, 1f);
        }

        public bool NoiseSuppression
        {
            get => this._noiseSuppressionEnabled;
            set
            {
                // The denoiser is assigned before the flag turns on, and the callback also checks
                // it for null before use.
                if (value && this._denoiser is null)
                {
                    this._denoiser = new Denoiser();
                }
                this._noiseSuppressionEnabled = value;
            }
        }

        /// <summary>
        /// Scratch space for RNNoise's float samples, sized to one 480-frame mono block, the block
        /// size requested in Open.
        /// </summary>
        private readonly float[] _floatBuffer = new float[FramesPerBuffer];

        public PortAudioCaptureStream(int deviceIndex, LiveKit.Rtc.AudioSource audioSource)
        {
            // Open starts the stream, and callbacks can run as soon as Start returns, so the audio
            // source must be set first.
            this._audioSource = audioSource;
            this.Open(deviceIndex);
        }

        private void Open(int deviceIndex)
        {
            // Mono Int16 input at the device's default low input latency.
            StreamParameters inputParams = new StreamParameters
            {
                device = deviceIndex,
                channelCount = Channels,
                sampleFormat = SampleFormat.Int16,
                suggestedLatency = PortAudio.GetDeviceInfo(deviceIndex).defaultLowInputLatency,
            };

            // With no output parameters this is an input-only stream, and every block goes to
            // CaptureCallback.
            this._stream = new PortAudioSharp.Stream(
                inputParams,
                null,
                SampleRate,
                FramesPerBuffer,
                StreamFlags.ClipOff,
                this.CaptureCallback,
                null);

            this._stream.Start();
        }

        public void Stop()
            => this._stream?.Stop();

        private StreamCallbackResult CaptureCallback(
            nint input,
            nint output,
            uint frameCount,
            ref StreamCallbackTimeInfo timeInfo,
            StreamCallbackFlags statusFlags,
            nint userData)
        {
            // Bytes per block are frames × 1 channel × 2 bytes, e.g. 480 → 960. A new array is
            // allocated on every call and handed to the AudioFrame at the end; it is not reused
            // for the next block.
            int sampleCount = (int)frameCount * Channels;
            byte[] buffer = new byte[sampleCount * 2];
            System.Runtime.InteropServices.Marshal.Copy(input, buffer, 0, sampleCount * 2);

            // RNNoise runs BEFORE gate and meter → both see denoised signal, no stale noise floor.
            System.ReadOnlySpan<short> samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(buffer);

            if (this._noiseSuppressionEnabled && this._denoiser is not null)
            {
                System.Span<short> dstShorts;
                for (int i = 0; i < samples.Length; i++)
                {
                    // Int16 to float around -1..1: 32767 becomes 1.0 and -32768 becomes about
                    // -1.00003.
                    this._floatBuffer[i] = samples[i] * (1f / 32767f);
                }
                this._denoiser.Denoise(this._floatBuffer, true);
                // samples and dstShorts are both views over buffer, so writing the denoised shorts
                // back here also changes what the RMS loop below reads.
                dstShorts = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(new System.Span<byte>(buffer));
                for (int i = 0; i < dstShorts.Length; i++)
                {
                    // Clamping before the cast saturates out-of-range values instead of wrapping
                    // them; the cast truncates toward zero.
                    dstShorts[i] = (short)System.Math.Clamp(this._floatBuffer[i] * 32767f, short.MinValue, short.MaxValue);
                }
            }

            // RMS normalised to full scale. A constant 16384 gives about 0.5, and an empty block
            // gives 0.
            double sum = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                sum += (double)samples[i] * samples[i];
            }
            float rms = samples.Length > 0
                ? (float)(System.Math.Sqrt(sum / samples.Length) / 32767.0)
                : 0f;

            this._inputLevel = rms;

            if (this._gateThreshold > 0f)
            {
                float envelope;
                // A loud block re-arms both the hold and the fade counters and passes audio
                // unchanged.
                if (rms >= this._gateThreshold)
                {
                    this._holdFramesLeft = HoldFrames;
                    this._releaseFramesLeft = ReleaseFrames;
                    envelope = 1f;
                }
                else if (this._holdFramesLeft > 0)
                {
                    this._holdFramesLeft--;
                    envelope = 1f;
                }
                else if (this._releaseFramesLeft > 0)
                {
                    this._releaseFramesLeft--;
                    // The counter is decremented first, so the fade goes 7/8, 6/8 … 1/8, and the
                    // eighth fade block gets 0 and is silenced below.
                    envelope = this._releaseFramesLeft / (float)ReleaseFrames;
                }
                else
                {
                    envelope = 0f;
                }

                if (envelope <= 0f)
                {
                    // Zeroed bytes are digital silence; the frame is still sent below, so LiveKit
                    // keeps receiving a block every 10 ms.
                    System.Array.Clear(buffer, 0, sampleCount * 2);
                }
                else if (envelope < 1f)
                {
                    System.Span<short> gatedSamples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(new System.Span<byte>(buffer));
                    for (int i = 0; i < gatedSamples.Length; i++)
                    {
                        // Scaling in place on the byte buffer; the cast truncates toward zero.
                        gatedSamples[i] = (short)(gatedSamples[i] * envelope);
                    }
                }
            }

            // The sample rate, mono channel count and frameCount samples per channel match the
            // stream opened in Open.
            this._audioSource.CaptureFrame(new LiveKit.Rtc.AudioFrame(buffer, SampleRate, Channels, (int)frameCount));

            return StreamCallbackResult.Continue;
        }

        public void Dispose()
        {
            // The stream is disposed before the denoiser that its callback uses.
            this._stream?.Dispose();
            this._denoiser?.Dispose();
        }
    }

    /// <summary>
    /// Same denoise, meter and gate chain as the capture stream, but on a full-duplex stream whose
    /// callback writes the processed input to the output device instead of to LiveKit.
    /// </summary>
    internal sealed class PortAudioLoopbackStream : System.IDisposable
    {
        private const int SampleRate = 48000;
        private const int Channels = 1;
        private const int FramesPerBuffer = 480;

        private const int HoldFrames = 15;
        private const int ReleaseFrames = 8;

        private PortAudioSharp.Stream? _stream;
        private volatile float _inputLevel;

        private volatile float _gateThreshold;
        private int _holdFramesLeft;
        private int _releaseFramesLeft;

        private Denoiser? _denoiser;
        private volatile bool _noiseSuppressionEnabled;

        public float InputLevel => this._inputLevel;
        public float GateThreshold
        {
            get => this._gateThreshold;
            set => this._gateThreshold = System.Math.Clamp(value, 0f, 1f);
        }

        public bool NoiseSuppression
        {
            get => this._noiseSuppressionEnabled;
            set
            {
                if (value && this._denoiser is null)
                {
                    this._denoiser = new Denoiser();
                }
                this._noiseSuppressionEnabled = value;
            }
        }

        private readonly float[] _floatBuffer = new float[FramesPerBuffer];

        public PortAudioLoopbackStream(int inputDeviceIndex, int outputDeviceIndex)
        {
            this.Open(inputDeviceIndex, outputDeviceIndex);
        }

        private void Open(int inputDeviceIndex, int outputDeviceIndex)
        {
            StreamParameters inputParams = new()
            {
                device = inputDeviceIndex,
                channelCount = Channels,
                sampleFormat = SampleFormat.Int16,
                suggestedLatency = PortAudio.GetDeviceInfo(inputDeviceIndex).defaultLowInputLatency,
            };

            StreamParameters outputParams = new()
            {
                device = outputDeviceIndex,
                channelCount = Channels,
                sampleFormat = SampleFormat.Int16,
                suggestedLatency = PortAudio.GetDeviceInfo(outputDeviceIndex).defaultLowOutputLatency,
            };

            // Input and output in one stream, so each callback gets matching input and output
            // buffers of frameCount frames.
            this._stream = new PortAudioSharp.Stream(
                inputParams,
                outputParams,
                SampleRate,
                FramesPerBuffer,
                StreamFlags.ClipOff,
                this.LoopbackCallback,
                null);

            this._stream.Start();
        }

        public void Stop()
            => this._stream?.Stop();

        private unsafe StreamCallbackResult LoopbackCallback(
            nint input,
            nint output,
            uint frameCount,
            ref StreamCallbackTimeInfo timeInfo,
            StreamCallbackFlags statusFlags,
            nint userData)
        {
            // count is both the frame count and the sample count because Channels is 1.
            int count = (int)frameCount;

            // The spans wrap PortAudio's own buffers, so input is read and output written with no
            // intermediate array.
            System.ReadOnlySpan<short> src = new System.ReadOnlySpan<short>((void*)input, count);
            System.Span<short> dst = new System.Span<short>((void*)output, count);

            if (this._noiseSuppressionEnabled && this._denoiser is not null)
            {
                for (int i = 0; i < count; i++)
                {
                    this._floatBuffer[i] = src[i] * (1f / 32767f);
                }
                this._denoiser.Denoise(this._floatBuffer, true);
                for (int i = 0; i < count; i++)
                {
                    dst[i] = (short)System.Math.Clamp(this._floatBuffer[i] * 32767f, short.MinValue, short.MaxValue);
                }

                // The RMS is taken from the denoised output, so the meter and the gate both see
                // the denoised level.
                double sumDenoised = 0;
                for (int i = 0; i < count; i++)
                {
                    sumDenoised += (double)dst[i] * dst[i];
                }
                float rmsDenoised = count > 0
                    ? (float)(System.Math.Sqrt(sumDenoised / count) / 32767.0)
                    : 0f;
                this._inputLevel = rmsDenoised;
                this.ApplyGate(rmsDenoised, dst);
                // Returning here matters: the plain path below would overwrite dst with the raw
                // input.
                return StreamCallbackResult.Continue;
            }

            double sum = 0;
            for (int i = 0; i < src.Length; i++)
            {
                sum += (double)src[i] * src[i];
            }
            float rms = count > 0
                ? (float)(System.Math.Sqrt(sum / count) / 32767.0)
                : 0f;

            this._inputLevel = rms;

            // The raw input is copied to the output first, then the gate attenuates it in place.
            src.CopyTo(dst);
            this.ApplyGate(rms, dst);

            return StreamCallbackResult.Continue;
        }

        /// <summary>
        /// Same timing as the capture gate. Above-threshold and hold blocks return without touching
        /// dst, which already holds the signal at full level.
        /// </summary>
        private void ApplyGate(float rms, System.Span<short> dst)
        {
            if (this._gateThreshold <= 0f)
            {
                return;
            }

            if (rms >= this._gateThreshold)
            {
                this._holdFramesLeft = HoldFrames;
                this._releaseFramesLeft = ReleaseFrames;
                return;
            }

            if (this._holdFramesLeft > 0)
            {
                this._holdFramesLeft--;
                return;
            }

            float envelope;
            if (this._releaseFramesLeft > 0)
            {
                this._releaseFramesLeft--;
                // Decrement-first gives the same 7/8 … 1/8 fade as capture, with the eighth fade
                // block silenced.
                envelope = this._releaseFramesLeft / (float)ReleaseFrames;
            }
            else
            {
                envelope = 0f;
            }

            if (envelope <= 0f)
            {
                dst.Clear();
                return;
            }

            for (int i = 0; i < dst.Length; i++)
            {
                dst[i] = (short)(dst[i] * envelope);
            }
        }

        public void Dispose()
        {
            this._stream?.Dispose();
            this._denoiser?.Dispose();
        }
    }

    internal sealed class PortAudioPlaybackStream : System.IDisposable
    {
        private const int SampleRate = 48000;
        private const int Channels = 1;
        private const int FramesPerBuffer = 480;

        private readonly LiveKit.Rtc.AudioMixer _mixer;
        private PortAudioSharp.Stream? _stream;
        /// <summary>
        /// Stop sets this before stopping the stream, so a callback still running outputs silence
        /// and returns Complete.
        /// </summary>
        private volatile bool _stopping;

        /// <summary>
        /// There is no clamp here; gain is bounded only by the per-sample clamp in the callback.
        /// </summary>
        public float MasterVolume
        {
            get => this._masterVolume;
            set => this._masterVolume = value;
        }

        /// <summary>
        /// Starts at unity gain, where the callback copies bytes unchanged.
        /// </summary>
        private volatile float _masterVolume = 1f;

        public PortAudioPlaybackStream(int deviceIndex, LiveKit.Rtc.AudioMixer mixer)
        {
            this._mixer = mixer;
            this.Open(deviceIndex);
        }

        private void Open(int deviceIndex)
        {
            StreamParameters outputParams = new StreamParameters
            {
                device = deviceIndex,
                channelCount = Channels,
                sampleFormat = SampleFormat.Int16,
                suggestedLatency = PortAudio.GetDeviceInfo(deviceIndex).defaultLowOutputLatency,
            };

            this._stream = new PortAudioSharp.Stream(
                null,
                outputParams,
                SampleRate,
                FramesPerBuffer,
                StreamFlags.ClipOff,
                this.PlaybackCallback,
                null);

            this._stream.Start();
        }

        public void Stop()
        {
            this._stopping = true;
            this._stream?.Stop();
        }

        private unsafe StreamCallbackResult PlaybackCallback(
            nint input,
            nint output,
            uint frameCount,
            ref StreamCallbackTimeInfo timeInfo,
            StreamCallbackFlags statusFlags,
            nint userData)
        {
            // A byte count: frames × channels × 2 bytes per Int16 sample,
            // e.g. 480 × 1 × 2 = 960.
            int requiredBytes = (int)frameCount * Channels * 2;
            // A span over PortAudio's output buffer, covering exactly one block.
            System.Span<byte> dst = new System.Span<byte>((void*)output, requiredBytes);

            if (this._stopping)
            {
                dst.Clear();
                return StreamCallbackResult.Complete;
            }

            try
            {
                // Pulls one mixed frame per callback without waiting; when none is ready, the
                // block is silence.
                if (this._mixer.TryRead(out LiveKit.Rtc.AudioFrame? frame))
                {
                    // A missing frame or missing data gives silence, but the stream keeps running.
                    byte[]? frameData = frame?.DataBytes;
                    if (frameData is null)
                    {
                        dst.Clear();
                        return StreamCallbackResult.Continue;
                    }

                    float vol = this._masterVolume;
                    // At most one block is copied; a shorter frame leaves a tail that is zeroed
                    // below.
                    int bytesToCopy = System.Math.Min(frameData.Length, requiredBytes);

                    // Within 0.0001 of 1, the bytes are copied as they are. Otherwise each sample
                    // is scaled: with volume 2, a sample of 20000 becomes 40000 and is clamped to
                    // 32767.
                    if (System.Math.Abs(vol - 1f) > 0.0001f)
                    {
                        System.Span<short> srcShorts = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(
                            frameData.AsSpan(0, bytesToCopy));
                        System.Span<short> dstShorts = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(dst[..bytesToCopy]);
                        for (int i = 0; i < srcShorts.Length; i++)
                        {
                            float scaled = srcShorts[i] * vol;
                            // The int cast truncates toward zero before the sample is clamped to
                            // the Int16 range.
                            dstShorts[i] = (short)System.Math.Clamp((int)scaled, short.MinValue, short.MaxValue);
                        }
                    }
                    else
                    {
                        frameData.AsSpan(0, bytesToCopy).CopyTo(dst);
                    }

                    if (bytesToCopy < requiredBytes)
                    {
                        dst[bytesToCopy..].Clear();
                    }
                }
                else
                {
                    dst.Clear();
                }
            }
            catch
            {
                // Any exception while reading or copying leaves this block silent, and Complete
                // tells PortAudio to finish the stream after it.
                dst.Clear();
                return StreamCallbackResult.Complete;
            }

            return StreamCallbackResult.Continue;
        }

        public void Dispose()
            => this._stream?.Dispose();
    }

    // Per-user volume — simple gain stage applied to frames read from the stream before the mixer.
    internal sealed class VolumedAudioStream : LiveKit.Rtc.IAudioStreamSource, System.IDisposable
    {
        private readonly LiveKit.Rtc.AudioStream _stream;
        /// <summary>
        /// Volatile, so a change from another thread is seen by the next ReadAsync.
        /// </summary>
        private volatile float _volume;

        public VolumedAudioStream(LiveKit.Rtc.AudioStream stream, float volume = 1f)
        {
            this._stream = stream;
            this._volume = volume;
        }

        public float Volume
        {
            get => this._volume;
            set => this._volume = value;
        }

        public async System.Threading.Tasks.ValueTask<LiveKit.Rtc.AudioFrame?> ReadAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            // A null event or frame is passed to the caller as null.
            LiveKit.Rtc.AudioFrameEvent? evt = await this._stream.ReadAsync(cancellationToken).ConfigureAwait(false);
            LiveKit.Rtc.AudioFrame? frame = evt?.Frame;
            if (frame is null) return null;

            float vol = this._volume;
            // Unity gain, within 0.0001, skips the loop; otherwise the samples are scaled in place
            // through DataMutable, and the same frame object is returned.
            if (System.Math.Abs(vol - 1f) > 0.0001f)
            {
                System.Span<short> buffer = frame.DataMutable;
                for (int i = 0; i < buffer.Length; i++)
                {
                    float scaled = buffer[i] * vol;
                    buffer[i] = (short)System.Math.Clamp((int)scaled, short.MinValue, short.MaxValue);
                }
            }

            return frame;
        }

        /// <summary>
        /// Disposing the wrapper disposes the wrapped stream.
        /// </summary>
        public void Dispose() => this._stream.Dispose();
    }
}

/*
 * Produces the WAV bytes played for a notification. ForPack reads the selected pack's message
 * file, or uses CreateTone for the default pack or when that file is missing, and then passes the
 * bytes through ApplyVolume. CreateTone writes a 44-byte RIFF header followed by 16-bit mono PCM
 * samples. ApplyVolume walks the RIFF chunks, records from the fmt chunk whether the audio is
 * 16-bit PCM, and scales a later data chunk's samples in a copy.
 */
using System.Buffers.Binary;

namespace Pnyx.Infrastructure.Sounds;

/// <summary>
/// Builds the WAV bytes of a notification at a volume: the pack's message.wav, or a short
/// generated tone for the built-in pack (or a pack without that file).
/// </summary>
public static class NotificationSound
{
    private const int SampleRate = 44100;

    public static byte[] ForPack(string packsDirectory, string pack, int volume)
    {
        string file = Path.Combine(packsDirectory, pack, SoundPacks.MessageSoundFile);
        byte[] wav = pack != SoundPacks.DefaultName && File.Exists(file) ? File.ReadAllBytes(file) : CreateTone();
        return ApplyVolume(wav, volume);
    }

    /// <summary>
    /// A 16-bit mono tone of 150 ms at 880 Hz, faded in and out.
    /// </summary>
    public static byte[] CreateTone()
    {
        // 44100 * 150 / 1000 gives 6615 samples, which is 13230 bytes of PCM.
        int samples = SampleRate * 150 / 1000;
        var pcm = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
        {
            // Ramps over 441 samples (10 ms) at each end: 0 at i = 0, and 1 from i = 441 up to
            // samples - 441.
            double fade = Math.Min(1.0, Math.Min(i, samples - i) / (SampleRate * 0.01));
            // Scaling by half of short.MaxValue keeps the peak near 16383.
            short value = (short)(Math.Sin(2 * Math.PI * 880 * i / SampleRate) * fade * short.MaxValue * 0.5);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), value);
        }

        var wav = new byte[44 + pcm.Length];
        Span<byte> h = wav;
        "RIFF"u8.CopyTo(h);
        // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(h[4..], 36 + pcm.Length);
        "WAVEfmt "u8.CopyTo(h[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(h[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(h[20..], 1); // PCM
        BinaryPrimitives.WriteInt16LittleEndian(h[22..], 1); // mono
        BinaryPrimitives.WriteInt32LittleEndian(h[24..], SampleRate);
        // The byte rate for one 2-byte channel is 88200 per second; the block align on the next
        // line is 2.
        BinaryPrimitives.WriteInt32LittleEndian(h[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(h[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(h[34..], 16);
        "data"u8.CopyTo(h[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(h[40..], pcm.Length);
        pcm.CopyTo(h[44..]);
        return wav;
    }

    /// <summary>
    /// Scales the samples of a 16-bit PCM WAV to volume (0..100) percent; other formats are
    /// returned unchanged.
    /// </summary>
    public static byte[] ApplyVolume(byte[] wav, int volume)
    {
        var result = (byte[])wav.Clone();
        // Input shorter than 12 bytes, or without the RIFF and WAVE tags, comes back as the
        // unchanged copy.
        if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8))
        {
            return result;
        }

        bool pcm16 = false;
        double gain = Math.Clamp(volume, 0, 100) / 100.0;
        int offset = 12;
        while (offset + 8 <= wav.Length)
        {
            int size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(offset + 4));
            int start = offset + 8;
            // A negative or oversized chunk size is clamped so reads stay inside the array.
            int end = (int)Math.Min(wav.Length, (long)start + Math.Max(size, 0));
            if (wav.AsSpan(offset, 4).SequenceEqual("fmt "u8) && end - start >= 16)
            {
                // Samples are scaled only when a fmt chunk comes before data, with format tag 1 at
                // offset 0 and 16 bits per sample at offset 14.
                pcm16 = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(start)) == 1
                        && BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(start + 14)) == 16;
            }
            else if (wav.AsSpan(offset, 4).SequenceEqual("data"u8) && pcm16)
            {
                for (int i = start; i + 1 < end; i += 2)
                {
                    short sample = BinaryPrimitives.ReadInt16LittleEndian(result.AsSpan(i));
                    // Gain is at most 1, so the product fits a short; at volume 80 a sample of
                    // 10000 becomes 8000.
                    BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(i), (short)(sample * gain));
                }
            }

            // Chunks are padded to an even length, so an odd size skips one extra byte.
            offset = start + size + (size & 1);
        }

        return result;
    }
}

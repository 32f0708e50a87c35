/*
 * Validates a RIFF/WAVE byte array and returns a copy whose samples are scaled by a gain, with an
 * optional raised-cosine fade-in. The chunk walk first collects the format and the single data
 * chunk. They are checked together only after the walk, so the fmt chunk may come before or after
 * data. A separate stateless switch decides which event kinds a source mode admits.
 */
using System.Buffers.Binary;
using GarreRa.Core;

namespace GarreRa.HostRuntime.Notifications;

internal sealed class NotificationSettingsConflictException : Exception;

internal static class NotificationWaveGain
{
    internal static byte[] Apply(
        byte[] source,
        double gain,
        double fadeInMilliseconds = 0)
    {
        // Gain must be in [0, 1] and the fade at most one second. The file must be 44 bytes to 8
        // MiB, and the RIFF size field must equal the length minus 8.
        if (!(double.IsFinite(gain) && gain is >= 0 and <= 1 &&
            double.IsFinite(fadeInMilliseconds) &&
            fadeInMilliseconds is >= 0 and <= 1_000 &&
            source.Length is >= 44 and <= 8 * 1024 * 1024 &&
            source.AsSpan(0, 4).SequenceEqual("RIFF"u8) &&
            source.AsSpan(8, 4).SequenceEqual("WAVE"u8) &&
            BinaryPrimitives.ReadUInt32LittleEndian(source.AsSpan(4)) ==
                source.Length - 8))
        {
            throw new InvalidDataException();
        }

        int audioFormat = 0, channels = 0, blockAlign = 0, bitsPerSample = 0;
        int sampleRate = 0;
        int dataStart = 0, dataLength = 0;
        // Chunks start after the 12-byte RIFF/WAVE header. Each has a 4-byte id and a 4-byte
        // little-endian size.
        for (int offset = 12; offset < source.Length;)
        {
            if (source.Length - offset < 8)
            {
                throw new InvalidDataException();
            }
            uint size = BinaryPrimitives
                .ReadUInt32LittleEndian(source.AsSpan(offset + 4));
            // Rejects a size that runs past the end of the buffer, so the cast to int and the
            // slice below stay in range.
            if (size > source.Length - offset - 8)
            {
                throw new InvalidDataException();
            }
            Span<byte> chunk = source.AsSpan(offset + 8, (int)size);
            if (source.AsSpan(offset, 4).SequenceEqual("fmt "u8))
            {
                // A nonzero bitsPerSample means a fmt chunk was already seen, so a duplicate is
                // rejected.
                if (bitsPerSample != 0 || size < 16)
                {
                    throw new InvalidDataException();
                }
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(chunk);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(chunk[2..]);
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(chunk[4..]);
                blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(chunk[12..]);
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(chunk[14..]);
                // Only mono or stereo at 16 or 24 bits is accepted, with blockAlign matching. For
                // example, stereo 24-bit needs 2*24/8 = 6.
                if (channels is not (1 or 2) || bitsPerSample is not (16 or 24) ||
                    blockAlign != channels * bitsPerSample / 8)
                {
                    throw new InvalidDataException();
                }
                // For format 65534, the extension size at offset 16 must fit the chunk, valid bits
                // must equal bitsPerSample, and the subformat GUID must match the fixed value.
                if (audioFormat == 65534 &&
                    (size < 40 || BinaryPrimitives.ReadUInt16LittleEndian(chunk[16..]) < 22 ||
                     BinaryPrimitives.ReadUInt16LittleEndian(chunk[16..]) > size - 18 ||
                     BinaryPrimitives.ReadUInt16LittleEndian(chunk[18..]) != bitsPerSample ||
                     new Guid(chunk.Slice(24, 16)) != new Guid("00000001-0000-0010-8000-00aa00389b71")))
                {
                    throw new InvalidDataException();
                }
                if (audioFormat != 1 && audioFormat != 65534)
                {
                    throw new InvalidDataException();
                }
            }
            else if (source.AsSpan(offset, 4).SequenceEqual("data"u8))
            {
                // dataStart is at least 20 once set, so zero reliably means no data chunk yet. A
                // second data chunk is rejected.
                if (dataStart != 0)
                {
                    throw new InvalidDataException();
                }
                dataStart = offset + 8;
                dataLength = (int)size;
            }
            // Odd-sized chunks are followed by one pad byte, which is skipped.
            offset += 8 + (int)size + ((int)size & 1);
        }
        // Requires both chunks, a positive rate, and data that holds whole frames only.
        if (bitsPerSample == 0 || sampleRate <= 0 ||
            dataStart == 0 || dataLength == 0 ||
            dataLength % (channels * bitsPerSample / 8) != 0)
        {
            throw new InvalidDataException();
        }

        // Works on a clone, so the caller's array is left unchanged.
        var converted = (byte[])source.Clone();
        double fadeFrames = sampleRate * fadeInMilliseconds / 1_000;
        for (int offset = dataStart; offset < dataStart + dataLength;)
        {
            int frame = (offset - dataStart) / (channels * bitsPerSample / 8);
            // Frame 0 gets 0, rising to 1 at fadeFrames. At 48000 Hz with a 10 ms fade, fadeFrames
            // is 480, and frame 240 gets (1 - cos(π/2))/2 = 0.5.
            double envelope = fadeFrames <= 0 || frame >= fadeFrames
                ? 1
                : (1 - Math.Cos(Math.PI * frame / fadeFrames)) / 2;
            double value = gain * envelope;
            if (bitsPerSample == 16)
            {
                // Because value is at most 1, the product never exceeds the short range, so the
                // cast cannot overflow.
                short sample = BinaryPrimitives
                    .ReadInt16LittleEndian(converted.AsSpan(offset));
                BinaryPrimitives.WriteInt16LittleEndian(
                    converted.AsSpan(offset),
                    (short)Math.Round(sample * value));
            }
            else
            {
                int sample = converted[offset] |
                    (converted[offset + 1] << 8) | (converted[offset + 2] << 16);
                // Sign-extends from bit 23. For example, bytes 00 00 80 give 0x800000, which
                // becomes -8388608.
                if ((sample & 0x0080_0000) != 0)
                {
                    sample |= unchecked((int)0xff00_0000);
                }
                sample = (int)Math.Round(sample * value);
                converted[offset] = (byte)sample;
                converted[offset + 1] = (byte)(sample >> 8);
                converted[offset + 2] = (byte)(sample >> 16);
            }
            // Advances one sample at a time, so each channel of a frame gets the same envelope.
            offset += bitsPerSample / 8;
        }
        return converted;
    }
}

internal static class NotificationSourcePolicy
{
    internal static bool Allows(
        NotificationSourceMode mode,
        NotificationEventKind kind)
    {
        // Normal admits any defined kind. ImportantOnly admits every value from 0 through
        // TradeCompleted, so reordering the enum changes what passes. Any other mode admits
        // nothing.
        return mode switch
        {
            NotificationSourceMode.Normal => Enum.IsDefined(kind),
            NotificationSourceMode.ImportantOnly => kind >= 0 && kind <=
                NotificationEventKind.TradeCompleted,
            _ => false,
        };
    }
}

namespace VideoPhonePeer.Services;

/// <summary>
/// How 20 ms of voice (320 samples of 16-kHz mono, 16-bit) travels and is kept: G.711 mu-law,
/// one byte a sample. Half the size of the samples, nothing to negotiate, and the same on
/// every install.
/// </summary>
public static class VoiceCodec
{
    private const int Bias = 0x84;
    private const int Clip = 32635;

    public static byte[] Encode(short[] samples, int count)
    {
        var packet = new byte[count];
        for (var i = 0; i < count; i++) packet[i] = Compress(samples[i]);
        return packet;
    }

    public static short[] Decode(byte[] packet)
    {
        var samples = new short[packet.Length];
        for (var i = 0; i < packet.Length; i++) samples[i] = Expand(packet[i]);
        return samples;
    }

    private static byte Compress(short sample)
    {
        int value = sample;
        var sign = value < 0 ? 0x80 : 0;
        if (value < 0) value = -value;
        value = Math.Min(value, Clip) + Bias;

        // The segment is where the highest set bit lies above the bias.
        var exponent = 7;
        for (var mask = 0x4000; (value & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
        var mantissa = (value >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static short Expand(byte code)
    {
        int value = ~code & 0xFF;
        var sign = value & 0x80;
        var exponent = (value >> 4) & 0x07;
        var mantissa = value & 0x0F;
        var magnitude = (((mantissa << 3) + Bias) << exponent) - Bias;
        return (short)(sign != 0 ? -magnitude : magnitude);
    }
}

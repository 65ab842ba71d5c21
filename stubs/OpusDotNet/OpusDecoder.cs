// Stand-in for the NuGet package OpusDotNet, which is not served here. It holds only what
// VoiceManager and SoundBuffer call, and hands the decoding to the served package Concentus.
using System;
using Concentus;

namespace OpusDotNet
{
    /// <summary>
    /// Decodes Opus packets of one stream to 16-bit little-endian PCM. It keeps decoder state
    /// from packet to packet, so each stream needs its own instance.
    /// </summary>
    public class OpusDecoder
    {
        private IOpusDecoder decoder;
        private int channels;
        // Room for the longest Opus packet, 120 ms, in samples per channel.
        private int maxFrameSize;

        public OpusDecoder(int sampleRate, int channels)
        {
            this.decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
            this.channels = channels;
            this.maxFrameSize = sampleRate * 120 / 1000;
        }

        /// <summary>
        /// Decodes the first opusLength bytes of one packet. decodedLength is the length of the
        /// returned PCM in bytes.
        /// </summary>
        public byte[] Decode(byte[] opusBytes, int opusLength, out int decodedLength)
        {
            short[] pcm = new short[maxFrameSize * channels];
            int samples = decoder.Decode(new ReadOnlySpan<byte>(opusBytes, 0, opusLength), pcm, maxFrameSize) * channels;

            decodedLength = samples * 2;
            byte[] data = new byte[decodedLength];
            Buffer.BlockCopy(pcm, 0, data, 0, decodedLength);
            return data;
        }
    }
}

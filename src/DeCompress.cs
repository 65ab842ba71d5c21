using NAudio.Codecs;
using NAudio.Wave;
using NetDataLib;

namespace VoiceConf
{
    /// <summary>
    /// Decoder for one compressed format; formaterType names the format it takes.
    /// </summary>
    class DeCompress
    {
        public VoiceConfTypes.SoundFormatterType formaterType;

        /// <summary>
        /// Returns the 16-bit little-endian PCM of the first length bytes of G.711 A-law, one
        /// sample per byte.
        /// </summary>
        public byte[] DeCompSound(WaveFormat format, byte[] data, int length)
        {
            byte[] pcm = new byte[length * 2];
            for (int i = 0; i < length; i++)
            {
                short sample = ALawDecoder.ALawToLinearSample(data[i]);
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            return pcm;
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace VoiceConf
{
    /// <summary>
    /// Narrowband Speex decoder for one sender, through Debian's libspeex1 (libspeex.so.1). It
    /// keeps decoder state from frame to frame.
    /// </summary>
    class SpeexDecompressor
    {
        /// <summary>
        /// libspeex's bit stream struct, laid out as in speex_bits.h.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SpeexBits
        {
            public IntPtr chars;
            public int nbBits;
            public int charPtr;
            public int bitPtr;
            public int owner;
            public int overflow;
            public int buf_size;
            public int reserved1;
            public IntPtr reserved2;
        }

        internal const string SpeexLib = "libspeex.so.1";
        // Narrowband: 8000 Hz, 20 ms frames of 160 samples.
        internal const int SPEEX_MODEID_NB = 0;
        private const int FrameSize = 160;

        [DllImport(SpeexLib)]
        internal static extern IntPtr speex_lib_get_mode(int mode);
        [DllImport(SpeexLib)]
        private static extern IntPtr speex_decoder_init(IntPtr mode);
        [DllImport(SpeexLib)]
        internal static extern void speex_bits_init(ref SpeexBits bits);
        [DllImport(SpeexLib)]
        private static extern void speex_bits_read_from(ref SpeexBits bits, byte[] bytes, int len);
        [DllImport(SpeexLib)]
        private static extern int speex_decode(IntPtr state, ref SpeexBits bits, float[] output);

        private IntPtr decoderState;
        private SpeexBits bits;

        public SpeexDecompressor()
        {
            decoderState = speex_decoder_init(speex_lib_get_mode(SPEEX_MODEID_NB));
            speex_bits_init(ref bits);
        }

        /// <summary>
        /// Decodes one Speex frame to 160 samples in sample units (-32768 to 32767).
        /// </summary>
        public float[] DecompressSound(byte[] data)
        {
            float[] samples = new float[FrameSize];
            speex_bits_read_from(ref bits, data, data.Length);
            speex_decode(decoderState, ref bits, samples);
            return samples;
        }
    }
}

using System;
using System.Collections.Generic;
using NAudio.Wave;
using NetDataLib;

namespace VoiceConf
{
    /// <summary>
    /// Playout side shared by the sender buffers: the decoders for compressed frames, one sound
    /// filter per channel and sender, and the conversion between 16-bit PCM bytes and samples.
    /// </summary>
    class PlaySnd
    {
        public VoiceManager vm;

        /// <summary>
        /// A-law frames are 8000 Hz mono.
        /// </summary>
        public WaveFormat compressWaveFormat = WaveFormat.CreateALawFormat(8000, 1);
        public DeCompress[] decompArrayList = new DeCompress[] { new DeCompress { formaterType = VoiceConfTypes.SoundFormatterType.ALAW } };

        private Dictionary<(string, string), SoundFilter> soundFilters = new Dictionary<(string, string), SoundFilter>();

        public PlaySnd(VoiceManager vm)
        {
            this.vm = vm;
        }

        /// <summary>
        /// One filter per channel and sender, created on first request and kept, since it
        /// remembers the previous frame.
        /// </summary>
        public SoundFilter getSoundFilter(string channel, string senderId)
        {
            if (!soundFilters.ContainsKey((channel, senderId)))
                soundFilters[(channel, senderId)] = new SoundFilter();
            return soundFilters[(channel, senderId)];
        }

        /// <summary>
        /// Reads 16-bit little-endian signed samples, one float per sample in sample units
        /// (-32768 to 32767).
        /// </summary>
        public float[] ConvertByteArrayToFloatArray(byte[] data)
        {
            float[] floats = new float[data.Length / 2];
            for (int i = 0; i < floats.Length; i++)
                floats[i] = (Int16)((data[2 * i + 1] << 8) | data[2 * i]);
            return floats;
        }

        /// <summary>
        /// Writes each float, rounded and clamped to the 16-bit range, as a little-endian signed
        /// sample.
        /// </summary>
        public byte[] ConvertFloatArrayToByteArray(float[] floats)
        {
            byte[] data = new byte[floats.Length * 2];
            for (int i = 0; i < floats.Length; i++)
            {
                Int16 value = (Int16)Math.Clamp(Math.Round(floats[i]), Int16.MinValue, Int16.MaxValue);
                data[2 * i] = (byte)value;
                data[2 * i + 1] = (byte)(value >> 8);
            }
            return data;
        }
    }
}

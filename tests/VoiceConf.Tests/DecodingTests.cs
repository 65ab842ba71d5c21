/*
 * Encodes a 300 Hz plus 700 Hz signal with A-law, Speex and Opus, adds the packets to a
 * SoundBuffer as sequence 1 onward and checks what getDataFromBuff hands back. A-law output is
 * compared sample by sample, the lossy Speex and Opus output by the best normalised correlation
 * over lags of up to two frames. xUnit builds a new instance per test, so settings and buffer
 * start fresh each time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Concentus;
using Concentus.Enums;
using NAudio.Codecs;
using NetDataLib;
using Xunit;

namespace VoiceConf.Tests
{
    public class DecodingTests
    {
        /// <summary>
        /// Encoder calls from the same libspeex that SpeexDecompressor loads, sharing its SpeexBits
        /// layout.
        /// </summary>
        [DllImport(SpeexDecompressor.SpeexLib)]
        private static extern IntPtr speex_encoder_init(IntPtr mode);
        [DllImport(SpeexDecompressor.SpeexLib)]
        private static extern int speex_encode(IntPtr state, float[] input, ref SpeexDecompressor.SpeexBits bits);
        [DllImport(SpeexDecompressor.SpeexLib)]
        private static extern void speex_bits_reset(ref SpeexDecompressor.SpeexBits bits);
        [DllImport(SpeexDecompressor.SpeexLib)]
        private static extern int speex_bits_write(ref SpeexDecompressor.SpeexBits bits, byte[] bytes, int maxLength);

        private const int Frames = 10;
        private PlaySnd player;
        private SoundBuffer buffer;
        // Two tones, 300 Hz and 700 Hz, at 8000 Hz.
        private short[] signal = new short[Frames * 160];

        public DecodingTests()
        {
            // Settings are static and shared with SoundBufferTests, so they are reset before the
            // buffer is built.
            SoundBufferTests.Defaults();
            player = new PlaySnd(new VoiceManager());
            buffer = new SoundBuffer(player, "bob");
            for (int i = 0; i < signal.Length; i++)
                signal[i] = (short)(5000 * Math.Sin(2 * Math.PI * 300 * i / 8000) + 3000 * Math.Sin(2 * Math.PI * 700 * i / 8000));
        }

        private short[] Part(int frame)
        {
            return signal[(frame * 160)..((frame + 1) * 160)];
        }

        /// <summary>
        /// Adds the encoded frames in sequence and returns all that getDataFromBuff gives out.
        /// </summary>
        private short[] PlayAll(List<byte[]> encoded, VoiceConfTypes.SoundFormatterType type)
        {
            // Numbering runs 1, 2, 3 with no gap, so the count check below expects one played
            // frame per sent frame.
            for (int n = 0; n < encoded.Count; n++)
                buffer.addDataToBuff(encoded[n], n + 1, "ch1", type, false);

            List<short> played = new List<short>();
            while (buffer.getDataFromBuff(out byte[] data, out string channel))
            {
                Assert.Equal(320, data.Length);
                // Samples come from 16-bit data, so each float is a whole number and the cast back
                // to short is exact.
                foreach (float f in player.ConvertByteArrayToFloatArray(data))
                    played.Add((short)f);
            }
            Assert.Equal(signal.Length, played.Count);
            return played.ToArray();
        }

        /// <summary>
        /// Lossy codecs delay and reshape the signal: after the first two frames, the decoded
        /// samples must match the sent ones closely at some delay of up to two frames.
        /// </summary>
        private void AssertFollowsSignal(short[] played)
        {
            double best = 0;
            for (int lag = 0; lag <= 320; lag++)
            {
                double sxy = 0, sxx = 0, syy = 0;
                // Starting at sample 320 leaves out the first two frames; i + lag stays inside the
                // played samples.
                for (int i = 320; i + lag < played.Length; i++)
                {
                    sxy += signal[i] * (double)played[i + lag];
                    sxx += signal[i] * (double)signal[i];
                    syy += played[i + lag] * (double)played[i + lag];
                }
                // The result is 1 when the played samples are a scaled copy of the shifted signal;
                // the +1 keeps an all-zero output from dividing by zero.
                best = Math.Max(best, sxy / Math.Sqrt(sxx * syy + 1));
            }
            Assert.True(best > 0.9, "correlation " + best);
        }

        [Fact]
        public void ALawFramesAreDecodedThroughDeCompress()
        {
            List<byte[]> encoded = new List<byte[]>();
            for (int f = 0; f < Frames; f++)
                encoded.Add(Array.ConvertAll(Part(f), s => ALawEncoder.LinearToALawSample(s)));

            short[] played = PlayAll(encoded, VoiceConfTypes.SoundFormatterType.ALAW);
            // The peak of the two tones is 5000 + 3000 = 8000, and the bound of 256 allows for
            // A-law's coarser steps at such amplitudes.
            for (int i = 0; i < signal.Length; i++)
                Assert.InRange(played[i] - signal[i], -256, 256);
        }

        [Fact]
        public void SpeexFramesAreDecodedThroughLibspeex()
        {
            IntPtr encoder = speex_encoder_init(SpeexDecompressor.speex_lib_get_mode(SpeexDecompressor.SPEEX_MODEID_NB));
            SpeexDecompressor.SpeexBits bits = new SpeexDecompressor.SpeexBits();
            SpeexDecompressor.speex_bits_init(ref bits);
            List<byte[]> encoded = new List<byte[]>();
            for (int f = 0; f < Frames; f++)
            {
                // Each packet must hold the bits of its own frame only.
                speex_bits_reset(ref bits);
                speex_encode(encoder, Array.ConvertAll(Part(f), s => (float)s), ref bits);
                byte[] bytes = new byte[200];
                Array.Resize(ref bytes, speex_bits_write(ref bits, bytes, bytes.Length));
                encoded.Add(bytes);
            }

            AssertFollowsSignal(PlayAll(encoded, VoiceConfTypes.SoundFormatterType.SPEEX));
        }

        private List<byte[]> EncodeOpus()
        {
            IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(8000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            List<byte[]> encoded = new List<byte[]>();
            for (int f = 0; f < Frames; f++)
            {
                // 1275 bytes is the largest single Opus frame; Encode returns how many it used for
                // the 160 samples.
                byte[] bytes = new byte[1275];
                Array.Resize(ref bytes, encoder.Encode(Part(f), 160, bytes, bytes.Length));
                encoded.Add(bytes);
            }
            return encoded;
        }

        [Fact]
        public void OpusFramesAreDecodedThroughTheOpusDecoder()
        {
            AssertFollowsSignal(PlayAll(EncodeOpus(), VoiceConfTypes.SoundFormatterType.OPUS));
        }

        [Fact]
        public void FadedOpusFrameKeepsItsLength()
        {
            List<byte[]> encoded = EncodeOpus();
            // Only frame 1 has playSilence set, so it plays as silence and frame 2 is faded in;
            // each fetched frame must still be 320 bytes and the fade is counted once.
            for (int n = 0; n < 3; n++)
                buffer.addDataToBuff(encoded[n], n + 1, "ch1", VoiceConfTypes.SoundFormatterType.OPUS, n == 0);

            for (int n = 0; n < 3; n++)
            {
                Assert.True(buffer.getDataFromBuff(out byte[] data, out string channel));
                Assert.Equal(320, data.Length);
            }
            Assert.Equal(1, buffer.playStats.fadeSound);
        }
    }
}

/*
 * Drives one SoundBuffer for sender alice with PCM frames whose samples all hold one value, so the
 * first sample of a fetched frame tells which frame played. Each test resets the shared settings,
 * changes a few, adds through addDataToBuff, fetches through getDataFromBuff and checks the bytes,
 * the waiting count, the prefetch size and the playStats counters. Covered are duplicate, late and
 * overflowing frames, playout order, loss cover, shrink, dynamic prefetch, trace output, fade-in
 * and the recording FIFO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NetDataLib;
using Xunit;

// ConfigManager and the standard error writer are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceConf.Tests
{
    public class SoundBufferTests
    {
        /// <summary>
        /// Kept as a field so a test can change its recording status and channel type after the
        /// buffer is built.
        /// </summary>
        private VoiceManager vm = new VoiceManager();
        private PlaySnd player;
        private SoundBuffer buffer;

        public SoundBufferTests()
        {
            Defaults();
            player = new PlaySnd(vm);
            buffer = new SoundBuffer(player, "alice");
        }

        /// <summary>
        /// Sets the default of every setting that a test changes.
        /// </summary>
        internal static void Defaults()
        {
            ConfigManager.jBufMaxSize = 20;
            ConfigManager.reorderCompressedFrames = true;
            ConfigManager.shrinkToPrefetchDelSilence = true;
            ConfigManager.shrinkToPrefetchDelOldest = false;
            ConfigManager.recSeqNosListMaxSize = 50;
            ConfigManager.calcJitterFactor = 16;
            ConfigManager.dynJbPrefetchFromJitter = false;
            ConfigManager.dynJbPrefetchFromEmptyBuf = false;
            ConfigManager.dynPrefetchDownInt = 250;
            ConfigManager.logJbContent = false;
            ConfigManager.logRxAddDataToBufOk = false;
        }

        /// <summary>
        /// A 20 ms PCM frame whose samples all have the given value.
        /// </summary>
        private static byte[] Frame(short value, int samples = 160)
        {
            byte[] data = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                data[2 * i] = (byte)value;
                data[2 * i + 1] = (byte)(value >> 8);
            }
            return data;
        }

        private void Add(long seq, short value, bool playSilence = false)
        {
            buffer.addDataToBuff(Frame(value), seq, "ch1", VoiceConfTypes.SoundFormatterType.PCM_UNCOMPRESSED, playSilence);
        }

        private byte[] Take()
        {
            Assert.True(buffer.getDataFromBuff(out byte[] data, out string channel));
            return data;
        }

        private short First(byte[] data)
        {
            return (short)(data[0] | (data[1] << 8));
        }

        [Fact]
        public void ReceiveDropsDuplicatesLateFramesAndOverrunsAndCountsStatistics()
        {
            // A four-entry sequence list and a five-frame queue let the window slide and overruns
            // appear within a few adds.
            ConfigManager.recSeqNosListMaxSize = 4;
            ConfigManager.jBufMaxSize = 5;
            ConfigManager.logJbContent = true;

            for (short seq = 1; seq <= 4; seq++)
                Add(seq, seq);
            Assert.Equal(1, First(Take()));
            Assert.Equal(2, First(Take()));

            // Frame 3 is still queued, so this second copy counts as a duplicate.
            Add(3, 3);
            Assert.Equal(1, buffer.playStats.packageRepeated);

            // 6 never arrives; the window slides past it once 7 is evicted.
            foreach (short seq in new short[] { 5, 7, 8, 9, 10, 11 })
                Add(seq, seq);
            // The queue held 3 and 4; six more adds make eight against a limit of five, and the
            // trace below shows the oldest three, 3, 4 and 5, gone.
            Assert.Equal(3, buffer.playStats.overruns);
            Assert.Equal(1, buffer.playStats.packetLoss);
            Assert.True(buffer.playStats.jitter > 0);
            Assert.True(buffer.playStats.avgFramesPerSec > 0);

            // Frame 1 has already played, so it counts as too late.
            Add(1, 1);
            Assert.Equal(1, buffer.playStats.skippedPackage);
            Assert.Equal(" jBuf: 7 8 9 10 11", buffer.getSeqNosInJBuf());

            // After a pause of just over a minute, frames from before it count as too late.
            buffer.lastPacketIntoJbTime = DateTime.Now.AddSeconds(-61);
            // Though 12 directly follows 11, the two adds after the pause raise skippedPackage by
            // only one, from 1 to 2.
            Add(20, 20);
            Add(12, 12);
            Assert.Equal(2, buffer.playStats.skippedPackage);
        }

        [Fact]
        public void PlayoutFollowsSequenceAndRestartsPrefetchWhenDry()
        {
            Add(2, 2);
            Add(1, 1);
            byte[] odd = { 1, 2, 3, 4, 5 };
            // A five-byte frame: the test expects it back as six bytes, its two whole samples and
            // then the second one again.
            buffer.addDataToBuff(odd, 3, "ch1", VoiceConfTypes.SoundFormatterType.PCM_UNCOMPRESSED, false);

            Assert.Equal(Frame(1), Take());
            Assert.Equal(Frame(2), Take());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 3, 4 }, Take());

            // With the queue empty after three fetches, buffering is on again, counted once in
            // prefetchStarted, and the next fetch returns false.
            Assert.True(buffer.getBuffering());
            Assert.Equal(1, buffer.playStats.prefetchStarted);
            Assert.False(buffer.getDataFromBuff(out byte[] data, out string channel));
        }

        [Fact]
        public void LostFramesAreCoveredByRepeatThenSilenceUpToHalfThePrefetch()
        {
            Add(1, 1);
            Take();
            Add(5, 5);

            // Frames 2 to 4 never arrive, yet only two cover frames play before 5: one repeat of
            // frame 1, as compensateByRepeatNos is 1, and one silent frame, which the test's name
            // ties to half the default prefetch of 3.
            Assert.Equal(Frame(1), Take());
            Assert.Equal(new byte[320], Take());
            Assert.Equal(Frame(5), Take());
            Assert.Equal(1, buffer.playStats.playLastFrameAgain);
            Assert.Equal(1, buffer.playStats.silenceFrames);
        }

        [Fact]
        public void RawPcmShrinkDropsSilentFramesOnArrivalAboveThePrefetch()
        {
            ConfigManager.reorderCompressedFrames = false;

            for (short seq = 1; seq <= 10; seq++)
                Add(seq, 1000);
            // The ten loud frames reach the shrink border of 10; the silent frame 11 is dropped,
            // so twelve adds leave 11 waiting.
            Add(11, 0);
            Add(12, 1000);
            Assert.Equal(1, buffer.playStats.shrinkJbStarted);
            Assert.Equal(1, buffer.playStats.shrinkFrameDeleted);
            Assert.Equal(11, buffer.getWaitingChunks());

            for (int i = 0; i < 8; i++)
                Take();
            // Eight fetches leave 3, the prefetch size, so this silent frame is kept and 4 wait.
            Add(13, 0);
            Assert.Equal(4, buffer.getWaitingChunks());
        }

        [Theory]
        [InlineData(true, new short[] { 1000, 2000, 0, 4000, 6000, 7000, 8000, 9000, 10000, 0, 12000 })]
        [InlineData(false, new short[] { 1000, 2000, 4000, 5000, 6000, 7000, 8000, 9000, 10000, 0, 12000 })]
        public void DecodingShrinkDropsFramesAtFetchUntilBackAtThePrefetch(bool delOldest, short[] expected)
        {
            ConfigManager.shrinkToPrefetchDelOldest = delOldest;
            ConfigManager.shrinkToPrefetchDelSilence = !delOldest;

            // Frames 3 and 11 are silent; shrink starts on the arrival of frame 11.
            for (short seq = 1; seq <= 12; seq++)
                Add(seq, (short)(seq == 3 || seq == 11 ? 0 : seq * 1000));

            List<short> played = new List<short>();
            while (buffer.getDataFromBuff(out byte[] data, out string channel))
                played.Add(First(data));
            // Each mode drops one of the twelve frames, frame 5 when deleting the oldest and
            // silent frame 3 when deleting silence; silent frame 11 plays in both, since only
            // frame 12 is queued behind it.
            Assert.Equal(expected, played);
        }

        [Fact]
        public void JitterModeRaisesThePrefetchOnSustainedJitter()
        {
            ConfigManager.dynJbPrefetchFromJitter = true;
            // The smallest smoothing factor and a two-entry sequence list let ten adds move the
            // prefetch.
            ConfigManager.calcJitterFactor = 1;
            ConfigManager.recSeqNosListMaxSize = 2;
            buffer.currentPrefetchSize = 2;

            // A burst: every frame arrives about one frame interval early.
            for (short seq = 1; seq <= 10; seq++)
                Add(seq, seq);
            Assert.Equal(3, buffer.currentPrefetchSize);
        }

        [Fact]
        public void EmptyBufferModeRaisesOnEmptyFetchesAndLowersWhenNeverEmpty()
        {
            ConfigManager.dynJbPrefetchFromEmptyBuf = true;
            ConfigManager.dynPrefetchDownInt = 5;

            // On an empty queue each fetch returns false; four of them take the prefetch from the
            // default 3 to 4.
            for (int i = 0; i < 4; i++)
                Assert.False(buffer.getDataFromBuff(out byte[] data, out string channel));
            Assert.Equal(4, buffer.currentPrefetchSize);

            // Twenty frames keep the queue from running empty during the twelve fetches below.
            for (short seq = 1; seq <= 20; seq++)
                Add(seq, 1000);
            // The first interval still saw the empty queue; the second never did.
            for (int i = 0; i < 6; i++)
                Take();
            Assert.Equal(4, buffer.currentPrefetchSize);
            for (int i = 0; i < 6; i++)
                Take();
            Assert.Equal(3, buffer.currentPrefetchSize);
        }

        [Fact]
        public void TracesAndExceptionsReachTheWarningManager()
        {
            ConfigManager.logRxAddDataToBufOk = true;
            ConfigManager.logJbContent = true;
            // Standard error is swapped for a StringWriter to capture the warning manager's lines,
            // and put back in finally so later tests write to the real one.
            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                Add(1, 1);
                Add(2, 2);
                // A null frame makes addDataToBuff report a NullReferenceException instead of
                // throwing it.
                buffer.addDataToBuff(null, 3, "ch1", VoiceConfTypes.SoundFormatterType.PCM_UNCOMPRESSED, false);
                // An Opus packet whose frame count is 0 cannot be decoded.
                buffer.addDataToBuff(new byte[] { 3, 0 }, 0, "ch1", VoiceConfTypes.SoundFormatterType.OPUS, false);
                Assert.False(buffer.getDataFromBuff(out byte[] data, out string channel));
            }
            finally
            {
                Console.SetError(stderr);
            }

            string[] lines = log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // The text between the prefix and the sequence number varies, so only the two ends are
            // matched; the double space comes from the queue trace, which begins with a space.
            Assert.Contains(lines, l => l.StartsWith("RX44 addBuf OK ") && l.EndsWith(" sn 2 snd alice ch ch1 jbLen 2  jBuf: 1 2"));
            Assert.Contains(lines, l => l.StartsWith("PlaySnd addDataToBuff exception: NullReferenceException"));
            Assert.Contains(lines, l => l.StartsWith("PlaySnd getDataFromBuff exception: "));
        }

        [Fact]
        public void SilentFrameIsFollowedByAFadeIn()
        {
            Add(1, 1000, true);
            Add(2, 1000);
            Add(3, 1000);

            // Frame 1, added with playSilence, plays as 320 zero bytes.
            Assert.Equal(new byte[320], Take());
            Assert.Equal(1, buffer.playStats.silenceFrames);

            float[] faded = player.ConvertByteArrayToFloatArray(Take());
            // Frame 2 fades in over 25 samples: sample i is 1000 * i / 25, so sample 5 is 200, and
            // from sample 25 on it is the full 1000.
            for (int i = 0; i < 25; i++)
                Assert.Equal(1000 * i / 25, faded[i]);
            Assert.Equal(1000, faded[25]);
            Assert.Equal(1, buffer.playStats.fadeSound);

            Assert.Equal(Frame(1000), Take());
        }

        [Fact]
        public void RecordingFromRemoteOnALinkboxChannelKeepsThePlayedFrames()
        {
            vm.RecordingStatus.IsRecordingFromRemote = true;
            vm.setCurrentChannelType(ChannelType.LINKBOX);
            Add(1, 1);
            Add(2, 2);
            Take();
            Take();

            byte[] data;
            string channel;
            // With remote recording on a LINKBOX channel, played frames are kept in play order
            // with their channel; once empty, the FIFO gives an empty array and an empty channel.
            Assert.True(buffer.getDataFromFifoBuff(out data, out channel));
            Assert.Equal(Frame(1), data);
            Assert.Equal("ch1", channel);
            Assert.True(buffer.getDataFromFifoBuff(out data, out channel));
            Assert.Equal(Frame(2), data);
            Assert.False(buffer.getDataFromFifoBuff(out data, out channel));
            Assert.Empty(data);
            Assert.Equal("", channel);

            // Frame 3 on a conference channel and frame 4 with recording off are both left out of
            // the FIFO.
            vm.setCurrentChannelType(ChannelType.CONFERENCE);
            Add(3, 3);
            Take();
            vm.RecordingStatus.IsRecordingFromRemote = false;
            vm.setCurrentChannelType(ChannelType.LINKBOX);
            Add(4, 4);
            Take();
            Assert.False(buffer.getDataFromFifoBuff(out data, out channel));
        }
    }
}

/*
 * Counters and running values of one sender's receive buffer, read by the example's summary line
 * and by the tests after frames are added and fetched.
 */
namespace VoiceConf
{
    /// <summary>
    /// Receive statistics of one sender's buffer, filled in by SoundBuffer.
    /// </summary>
    class PlayStatisticsInfo
    {
        public long packetId;
        public int queueLengthWrite;
        public int queueLengthRead;

        // arrival
        public int packageRepeated;
        public int skippedPackage;
        public int packetLoss;
        /// <summary>
        /// Frames dropped because the queue was full: in the receive test a limit of 5 with eight
        /// frames queued gives 3.
        /// </summary>
        public int overruns;
        public double jitter;
        public double newJitter;
        public double lastJitter;
        public double maxJitterLastInt;
        public double newFramesPerSec;
        public double avgFramesPerSec;
        public double avgJbLen;

        // playout
        public int playLastFrameAgain;
        public int silenceFrames;
        public int prefetchStarted;
        public int fadeSound;
        public int shrinkJbStarted;
        public int shrinkFrameDeleted;

        // dynamic prefetch
        public int prefetchSize;
        public int lastCalcPrefetch;
        public int minJbLenLastInt;
        public int maxJbLenLastInt;
    }
}

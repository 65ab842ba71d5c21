namespace VoiceConf
{
    /// <summary>
    /// Settings of the receive side. They are plain static fields with their defaults here, so
    /// a caller may change them at run time.
    /// </summary>
    static class ConfigManager
    {
        // Frame timing, in milliseconds
        public static int frameInterval = 20;

        // Prefetch and queue size, in frames
        public static bool jbPrefetch = true;
        public static int jbPrefetchSize = 3;
        public static int jBufMaxSize = 20;

        // Shrink mode
        public static int shrinkToPrefetchBorder = 10;
        public static bool shrinkToPrefetchDelSilence = true;
        public static bool shrinkToPrefetchDelOldest = false;
        public static int shrinkToPrefetchDelOldestInterval = 5;
        public static int pcmSilenceLevel = 200;
        public static bool calcAvgPcmSampleValue = true;

        // Decoding and loss compensation
        public static bool reorderCompressedFrames = true;
        public static bool compensateLostFrames = true;
        public static int compensateByRepeatNos = 1;

        // Statistics; talksproutEndDetectionTime is in seconds
        public static int talksproutEndDetectionTime = 2;
        public static int recSeqNosListMaxSize = 50;
        public static int calcJitterFactor = 16;
        public static int calcAvgFramesPerSecFactor = 16;
        public static int avgJbLenFactor = 16;

        // Dynamic prefetch
        public static bool dynJbPrefetchFromJitter = false;
        public static bool dynJbPrefetchFromJitterUseLast = false;
        public static bool dynJbPrefetchFromEmptyBuf = false;
        public static bool shrinkDynPrefetch = false;
        public static int minDynJbPrefetchSize = 2;
        public static int maxDynJbPrefetchSize = 10;
        public static int dynPrefetchUpInt = 10;
        public static int dynPrefetchUpNos = 3;
        public static int dynPrefetchDownInt = 250;

        // Trace output
        public static bool logJbContent = false;
        public static bool logRxAddDataToBuf = false;
        public static bool logRxAddDataToBufOk = false;
        public static bool logRxGetDataFromBuff = false;
        public static bool logRxDynPrefetchJitter = false;
        public static bool logPrefetchStartStop = false;
    }
}

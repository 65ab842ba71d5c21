/*
 * Keeps a per-sender jitter buffer of received audio frames, keyed by sequence number, between the
 * network receive path and playback. addDataToBuff takes each incoming frame under soundBufferLock
 * and updates a sliding window of recent sequence numbers, which it uses to find duplicates, count
 * losses and estimate jitter and frame rate. It then drops frames that arrive too late and inserts
 * the rest in order. getDataFromBuff takes the same lock and hands out the lowest-numbered frame,
 * fills short gaps with repeats or silence, and optionally decodes, fades and trims the buffer.
 * dynPrefetchHandling, called from either side depending on configuration, moves
 * currentPrefetchSize up or down, and frames delivered while recording from a remote LINKBOX
 * channel are also queued for getDataFromFifoBuff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetDataLib;

namespace VoiceConf
{
    /// <summary>
    /// One instance serves one sender (m_senderId) and is driven by its PlaySnd owner, which
    /// supplies the decoders, sound filters and VoiceManager used during playback.
    /// </summary>
    class SoundBuffer
    {
        /// <summary>
        /// Holds one buffered frame as received, with the channel name, formatter type and silence
        /// flag that getDataFromBuff needs to decode and post-process it.
        /// </summary>
        class SoundData
        {
            int size;
            private byte[] data;

            private string channel;
            private VoiceConfTypes.SoundFormatterType fType;
            private bool playSilence = false;

            public SoundData(byte[] _data, string _channel, VoiceConfTypes.SoundFormatterType _fType, bool _playSilence)
            {
                // The constructor copies the caller's bytes into a new array of the same size, so
                // later reuse of the caller's buffer cannot change a queued frame; a null array
                // throws here and is caught by addDataToBuff.
                this.size = _data.Length;
                this.data = new byte[size];
                _data.CopyTo(this.data, 0);
                this.channel = _channel;
                this.fType = _fType;
                this.playSilence = _playSilence;
            }
            /// <summary>
            /// Returns the stored array itself, so where getDataFromBuff passes it straight on
            /// (uncompressed or undecoded frames), the caller receives this same array.
            /// </summary>
            public byte[] getSoundDataFromBuff()
            {
                return data;
            }
            public string Channel
            {
                get { return channel; }
                set { channel = value; }
            }

            public int Size
            {
                get { return size; }
            }
            public VoiceConfTypes.SoundFormatterType FType
            {
                get { return fType; }
                set { fType = value; }
            }
            public bool PlaySilence
            {
                get { return playSilence; }
                set { playSilence = value; }
            }
        }


        /// <summary>
        /// SortedList keeps its keys ascending, so Keys[0]/Values[0] are always the lowest sequence
        /// number present, whatever order packets arrived in; Add throws on a key that is already
        /// present.
        /// </summary>
        private SortedList<long, SoundData> jBuf;
        
        /// <summary>
        /// Sequence number of the last real frame removed for playback; addDataToBuff drops
        /// anything numbered below it, and gap compensation measures expected numbers from it.
        /// </summary>
        private long lastSeqNoFetchFromJBuf;
        /// <summary>
        /// Set to true by getDataFromBuff when the buffer drains with prefetch enabled; otherwise
        /// changed only through setBuffering.
        /// </summary>
        private bool isbuffering;

        private string m_senderId;
        private PlaySnd buffOwner;

        /// <summary>
        /// Public so the owner can hold the same lock; every read and write of the buffer state in
        /// addDataToBuff and getDataFromBuff happens inside it.
        /// </summary>
        public object soundBufferLock = new object();

        public PlayStatisticsInfo getPlayStats
        {
            get
            {
                return playStats;
            }
        }
        /// <summary>
        /// Statistics are written in place on every add and get; getPlayStats returns this same
        /// object rather than a snapshot.
        /// </summary>
        public PlayStatisticsInfo playStats = new PlayStatisticsInfo();

        /// <summary>
        /// Time of the last accepted frame, or of the last silence reset; a gap longer than
        /// talksproutEndDetectionTime seconds starts a new talk spurt in addDataToBuff.
        /// </summary>
        public DateTime lastPacketIntoJbTime = DateTime.Now;

        /// <summary>
        /// Sliding window of recently received sequence numbers and their arrival time since app
        /// start, capped at recSeqNosListMaxSize; entries leave in ascending order and each removal
        /// drives loss and jitter figures.
        /// </summary>
        private SortedList<long, TimeSpan> recSeqNosList;

        // used in PCM raw and PCM ALG mode to avoid time gaps between speech parts:
        //
        private bool shrinkToPrefetchOngoing = false;

        // used to limit SHRINK_START messages in shrink mode DelOldest action:
        //
        int shrinkToPrefetchDelOldestIntervalCounter = 0;

        // used in dynamic prefetch mode:
        //
        private bool dynPrefetchPacketLoss = false;
        /// <summary>
        /// Counts dynPrefetchHandling calls since the last interval reset; compared with
        /// dynPrefetchUpInt and dynPrefetchDownInt.
        /// </summary>
        private int dynPrefetchFrameCount = 0;
        /// <summary>
        /// Up-votes for a larger prefetch; it decays by one every dynPrefetchUpInt calls, and any
        /// non-zero value blocks a decrease.
        /// </summary>
        private int dynPrefetchUpCount = 0;

        // used to measure effective dynamic prefetch prior to filling:
        //
        private long lastSeqNoRemovedFromRecSeqNosList = 0;

        // used to equalize bursty behaviour of effective prefetch
        //
        private double avgJbLen = 0;
        /// <summary>
        /// Smallest buffer length seen in the current interval; it starts at jBufMaxSize so the
        /// first observation always replaces it.
        /// </summary>
        private int minJbSizeLastInterval = ConfigManager.jBufMaxSize;

        /// <summary>
        /// Target fill level. Shrinking stops at or below it, and ceil(currentPrefetchSize/2) caps
        /// how far ahead gap filling reaches in getDataFromBuff.
        /// </summary>
        public int currentPrefetchSize = ConfigManager.jbPrefetchSize;

        /// <summary>
        /// Cleared on every add; set elsewhere by the owner.
        /// </summary>
        public bool rxNoFramePacketsReceived = false;

        public bool removeWhenEmpty = false;

        // used for old dynamic prefetch method:
        //
        private TimeSpan lastTs = DateTime.Now - VoiceManager.appStartTime;
        /// <summary>
        /// Smoothed mean absolute jitter in milliseconds; newJitter is the latest signed deviation
        /// and newAbsJitter its magnitude.
        /// </summary>
        private double jitter = 0;
        private double newJitter = 0;
        private double newAbsJitter = 0;

        // used for calculating overall RX performance, for display in the input section on logpage:
        //
        private double avgFramesPerSec = 0;
        /// <summary>
        /// Receive rate over the current sliding window; avgFramesPerSec smooths it with
        /// calcAvgFramesPerSecFactor.
        /// </summary>
        private double newFramesPerSec = 0;

        // used to repeat last RX PCM packet in case of packet loss
        //
        private int lastPacketGap = 0;
        /// <summary>
        /// lastPacketGap counts fill-in frames already played for the current gap; lastData is a
        /// copy of the last delivered frame, used for repeats.
        /// </summary>
        private byte[] lastData = null;

        // used for ALG mode:
        //
        private DateTime getDataFromBufTime = DateTime.Now;
        private DateTime addDataToBufTime = DateTime.Now;
        /// <summary>
        /// Start of the current shrink phase; only used to log how long the phase lasted.
        /// </summary>
        private DateTime shrinkToPrefetchTime = DateTime.Now;

        /// <summary>
        /// Frames also delivered to recording while recording from a remote LINKBOX channel; the
        /// capacity of 10 is only the initial size and the queue grows as needed.
        /// </summary>
        private Queue<byte[]> cachedAudioData = new Queue<byte[]>(10);
        private string cachedChannelName = null;

        public SoundBuffer(PlaySnd owner, string id)
        {
            m_senderId = id;
            jBuf = new SortedList<long, SoundData>();
            recSeqNosList = new SortedList<long, TimeSpan>();
            buffOwner = owner;
        }

        public int getWaitingChunks()
        {
            return jBuf.Count;
        }

        public String senderId
        {
            get { return m_senderId; }
        }

        public bool getBuffering()
        {
            return isbuffering;
        }

        public void setBuffering(bool buffering)
        {
            isbuffering = buffering;
        }

        /// <summary>
        /// Builds a trace suffix such as " jBuf: 12 13 15" from the buffered keys, or an empty
        /// string when logJbContent is off; callers invoke it while already holding the lock.
        /// </summary>
        public String getSeqNosInJBuf()
        {
            string s = "";
            if (ConfigManager.logJbContent)
            {
                s = " jBuf:";
                for (int i = 0; i < jBuf.Count; i++)
                {
                    s = s + " " + jBuf.Keys[i].ToString();
                }
            }
            return s;
        }

        /// <summary>
        /// Runs for each received frame: reset after long silence, duplicate check, window
        /// bookkeeping, too-late check, shrink start and silence dropping, overflow eviction and
        /// ordered insert. Any exception is reported and the frame is lost.
        /// </summary>
        public void addDataToBuff(byte[] data, long packetId, String channel, VoiceConfTypes.SoundFormatterType fType, bool playSilence)
        {
            try
            {
                lock (soundBufferLock)
                {
                    // With neither dynamic mode enabled, the target is reset to the static
                    // configured prefetch on every packet.
                    if (!ConfigManager.dynJbPrefetchFromJitter && !ConfigManager.dynJbPrefetchFromEmptyBuf) currentPrefetchSize = ConfigManager.jbPrefetchSize;

                    playStats.packetId = packetId;
                    playStats.queueLengthWrite = jBuf.Count;

                    rxNoFramePacketsReceived = false;

                    // Arrival time in ms since app start, stored in the window and used for jitter
                    // and rate.
                    TimeSpan tsNow = DateTime.Now - VoiceManager.appStartTime;

                    // enhanced for ALG mode, timing across silence periods
                    //
                    TimeSpan diff = DateTime.Now - lastPacketIntoJbTime;
                    // A long pause starts a new talk spurt. The window is cleared, and
                    // lastSeqNoRemovedFromRecSeqNosList is set to packetId-1 so this packet's
                    // later removal counts as in order. lastTs is backdated one frameInterval so
                    // its jitter comes out as 0, and lastSeqNoFetchFromJBuf is set to packetId so
                    // this packet is not treated as too late.
                    if (diff.TotalSeconds > ConfigManager.talksproutEndDetectionTime)
                    {
                        if (ConfigManager.logRxAddDataToBuf)
                            ClientWarningManager.get().reportTrace("RX40 addBuf LONG_TIME_SINCE_LAST_FRAME_CLEAN_UP sn " + packetId.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                        recSeqNosList.Clear();
                        lastSeqNoRemovedFromRecSeqNosList = packetId - 1;
                        lastTs = tsNow - TimeSpan.FromMilliseconds(ConfigManager.frameInterval);

                        lastPacketIntoJbTime = DateTime.Now;
                        lastSeqNoFetchFromJBuf = packetId;
                    }

                    // Duplicates are only recognised while their number is still in the window;
                    // the early return leaves the window and buffer unchanged.
                    if (recSeqNosList.ContainsKey(packetId))
                    {
                        if (ConfigManager.logRxAddDataToBuf)
                            ClientWarningManager.get().reportTrace("RX41 addBuf SKIP_DUPL_FR sn " + packetId.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                        playStats.packageRepeated++;
                        return;
                    }

                    // Window full: the oldest entry is removed. If it does not follow the last
                    // removed number, one loss is counted no matter how wide the gap (last removed
                    // 100, oldest 102 → packetLoss +1).
                    if (recSeqNosList.Count >= ConfigManager.recSeqNosListMaxSize)
                    {
                        TimeSpan prioRecTs = recSeqNosList.Values[0];
                        Int64 prioSeqNo = recSeqNosList.Keys[0];

                        if (prioSeqNo != (lastSeqNoRemovedFromRecSeqNosList + 1))
                        {
                            // Reliable packet loss detection is only possible when segment is not being removed.
                            //
                            playStats.packetLoss++;
                            dynPrefetchPacketLoss = true;
                        }
                        else
                        {

                            // Jitter calc is only possible when there is no packet loss and frame is not going to be removed from iterator list.
                            //

                            // timestamp of packet before last packet in iterator
                            newJitter = prioRecTs.TotalMilliseconds - lastTs.TotalMilliseconds - ConfigManager.frameInterval;
                            // Deviation of arrival spacing from the nominal interval: with
                            // frameInterval 20, lastTs 1000 ms and prioRecTs 1025 ms, newJitter is
                            // 5. With calcJitterFactor 16 and jitter 0, jitter becomes 0.3125.
                            playStats.newJitter = newJitter;
                            newAbsJitter = Math.Abs(newJitter);
                            jitter += (newAbsJitter - jitter) / ConfigManager.calcJitterFactor;
                            playStats.jitter = jitter;
                            playStats.lastJitter = newAbsJitter;
                            playStats.maxJitterLastInt = (newAbsJitter > playStats.maxJitterLastInt) ? newAbsJitter : playStats.maxJitterLastInt;

                            // In jitter mode the prefetch target is only re-evaluated on in-order
                            // window removals.
                            if (ConfigManager.dynJbPrefetchFromJitter)
                                dynPrefetchHandling(channel);

                            // Frames per second between the removed entry and this packet:
                            // packetId 150, prioSeqNo 100, 1000 ms apart → 50. It stays 0 if no
                            // time has passed.
                            newFramesPerSec = (tsNow.TotalMilliseconds > prioRecTs.TotalMilliseconds)
                                ? (packetId - prioSeqNo) * 1000 / (tsNow.TotalMilliseconds - prioRecTs.TotalMilliseconds) : 0;
                            avgFramesPerSec += (newFramesPerSec - avgFramesPerSec) / ConfigManager.calcAvgFramesPerSecFactor;

                            playStats.newFramesPerSec = newFramesPerSec;
                            playStats.avgFramesPerSec = avgFramesPerSec;
                        }

                        // Timing base
                        lastTs = prioRecTs;

                        lastSeqNoRemovedFromRecSeqNosList = prioSeqNo;
                        recSeqNosList.RemoveAt(0);
                    }
                    // Cannot throw for duplicates because ContainsKey returned earlier; the packet
                    // now counts for duplicate detection even if it is dropped below.
                    recSeqNosList.Add(packetId, tsNow);

                    
                    // Check if packet has already been sent to callback. This is the case if
                    // (a) packet took a longer route
                    // (b) sender retransmitted packet
                    //
                    if (packetId < lastSeqNoFetchFromJBuf)
                    {
                        if (ConfigManager.logRxAddDataToBuf)
                            ClientWarningManager.get().reportTrace("RX42 addBuf SKIP_TOO_LATE_FR sn " + packetId.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                        playStats.skippedPackage++;
                        return;
                    }

                    // Shrinking begins once length reaches shrinkToPrefetchBorder and either
                    // shrink method is enabled; it ends when the length is at or below
                    // currentPrefetchSize, here or in getDataFromBuff.
                    if (!shrinkToPrefetchOngoing && jBuf.Count >= ConfigManager.shrinkToPrefetchBorder)
                    {
                        if (ConfigManager.shrinkToPrefetchDelSilence || ConfigManager.shrinkToPrefetchDelOldest)
                        {
                            shrinkToPrefetchOngoing = true;
                            TimeSpan span = DateTime.Now - shrinkToPrefetchTime;

                            if (ConfigManager.logRxAddDataToBuf && ConfigManager.shrinkToPrefetchDelOldest)
                                ClientWarningManager.get().reportTrace("RX50 addBuf SHRINK_START " + span.TotalMilliseconds.ToString() + " snd " + m_senderId + " ch " + channel + " prefetchSize " + currentPrefetchSize.ToString() + " jBufMaxSize " + ConfigManager.jBufMaxSize.ToString() + " shrinkToPrefetchBorder " + ConfigManager.shrinkToPrefetchBorder.ToString() + " shrinkDelOldest " + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());
                            else if (ConfigManager.logRxAddDataToBuf && ConfigManager.shrinkToPrefetchDelSilence)
                                ClientWarningManager.get().reportTrace("RX50 addBuf SHRINK_START " + span.TotalMilliseconds.ToString() + " snd " + m_senderId + " ch " + channel + " prefetchSize " + currentPrefetchSize.ToString() + " jBufMaxSize " + ConfigManager.jBufMaxSize.ToString() + " shrinkToPrefetchBorder " + ConfigManager.shrinkToPrefetchBorder.ToString() + " shrinkOnSilence " + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                            shrinkToPrefetchTime = DateTime.Now;
                            playStats.shrinkJbStarted++;
                        }
                    }

                    // Moving average of length before insertion: avg 4, length 8, avgJbLenFactor 8
                    // → 4.5.
                    avgJbLen += (jBuf.Count - avgJbLen) / ConfigManager.avgJbLenFactor;
                    playStats.avgJbLen = avgJbLen;
                    if (ConfigManager.logRxDynPrefetchJitter)
                        ClientWarningManager.get().reportTrace("RX97 DYN_PREFETCH " + tsNow.TotalMilliseconds.ToString() + " snd " + m_senderId + " ch " + channel + " sn " + packetId.ToString() + " jbLen " + jBuf.Count.ToString() + " avgJbLen " + avgJbLen.ToString("F3") + " jitter " + newJitter.ToString("F3") + " absJitter " + newAbsJitter.ToString("F3") + " avgJitter " + jitter.ToString("F3") + " prefetchSize " + currentPrefetchSize.ToString() + " prefetchOngoing " + (isbuffering ? 1 : 0).ToString() + " shrinkStarted " + (shrinkToPrefetchOngoing ? 1 : 0).ToString() + " packetLoss " + (dynPrefetchPacketLoss ? 1 : 0).ToString() + " frPrSec " + newFramesPerSec.ToString("F3") + " avgFrPrSec " + avgFramesPerSec.ToString("F3"));

                    // Without reorderCompressedFrames the stored bytes are treated here as 16-bit
                    // little-endian PCM samples, so silent frames can be dropped before buffering.
                    if (!ConfigManager.reorderCompressedFrames && shrinkToPrefetchOngoing && ConfigManager.shrinkToPrefetchDelSilence)
                    {
                        if (jBuf.Count > currentPrefetchSize)
                        {
                            int calcVal = 0;
                            int maxVal = 0;
                            // Peak absolute sample of the frame; e.g. samples 100, -300, 50 give
                            // maxVal 300.
                            for (int i = 0; i < data.Length; i += 2)
                            {
                                int value = Math.Abs((Int16)((data[i + 1] << 8) | data[i]));
                                if (value > maxVal)
                                    maxVal = value;
                            }

                            int meanVal = 0;
                            int sum = 0;
                            // Mean absolute sample; the same samples give sum 450 and meanVal 150.
                            for (int i = 0; i < data.Length; i += 2)
                            {
                                int value = Math.Abs((Int16)((data[i + 1] << 8) | data[i]));
                                sum += value;
                            }
                            meanVal = sum / (data.Length / 2);

                            if (ConfigManager.calcAvgPcmSampleValue)
                                calcVal = meanVal;
                            else
                                calcVal = maxVal;

                            if (ConfigManager.logRxAddDataToBuf)
                                ClientWarningManager.get().reportTrace("RX54 addBuf SHRINK_calcVal " + calcVal.ToString() + " ( meanVal " + meanVal.ToString() + " maxVal " + maxVal.ToString() + " border " + ConfigManager.pcmSilenceLevel.ToString() + " ) snd " + m_senderId + " ch " + channel);

                            // A frame below pcmSilenceLevel never enters the buffer, which
                            // shortens it by one frame while its number stays in the window.
                            if (calcVal < ConfigManager.pcmSilenceLevel)
                            {
                                if (ConfigManager.logRxAddDataToBuf)
                                    ClientWarningManager.get().reportTrace("RX51 addBuf SHRINK_SKIP_SILENCE " + " sn " + packetId.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                                playStats.shrinkFrameDeleted++;
                                return;
                            }
                        }
                        else
                        {
                            // Length has fallen to the target, so silence dropping stops for
                            // following packets.
                            shrinkToPrefetchOngoing = false;
                            TimeSpan span = DateTime.Now - shrinkToPrefetchTime;

                            if (ConfigManager.logRxAddDataToBuf)
                                ClientWarningManager.get().reportTrace("RX52 addBuf SHRINK_END " + span.TotalMilliseconds.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());
                        }
                    }
                    // At capacity the lowest-numbered frame is discarded; lastSeqNoFetchFromJBuf
                    // does not move, so getDataFromBuff sees the dropped number as a gap.
                    if (jBuf.Count >= ConfigManager.jBufMaxSize)
                    {
                        long seqNoRemoved = jBuf.Keys[0];
                        jBuf.RemoveAt(0);
                        if (ConfigManager.logRxAddDataToBuf)
                            ClientWarningManager.get().reportTrace("RX43 addBuf REMOVE_OLDEST sn " + packetId.ToString() + " snd " + m_senderId + " ch " + channel + " removedSn " + seqNoRemoved.ToString() + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                        playStats.overruns++;
                    }
                    SoundData sData = new SoundData(data, channel, fType, playSilence);

                    // Add packet to end of jitter buffer
                    //
                    jBuf.Add(packetId, sData);

                    if (ConfigManager.logRxAddDataToBufOk)
                        ClientWarningManager.get().reportTrace("RX44 addBuf OK " + diff.TotalMilliseconds.ToString() + " sn " + packetId.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                    lastPacketIntoJbTime = DateTime.Now;

                }
            }
            catch (Exception exc)
            {
                ClientWarningManager.get().reportException(exc, "PlaySnd addDataToBuff exception: ");
            }
        }

        /// <summary>
        /// Called for each playback frame. It returns true with data set for a real, repeated,
        /// silent or decoded frame, and false on an empty buffer, an unknown decoder or an
        /// exception. The loop runs again only when shrinking discards the frame just taken.
        /// </summary>
        public bool getDataFromBuff(out byte[] data, out String channel)
        {
            // data is the decompressed (pcm) bytes
            // channel - name
            //
            bool dataReady = false;

            data = null;
            channel = null;
            VoiceConfTypes.SoundFormatterType decoderType;
            bool playSilence = false;

            try
            {
                lock (soundBufferLock)
                {
                    playStats.queueLengthRead = jBuf.Count;

                    bool loop = true;
                    while (loop)
                    {
                        loop = false;
                        // In empty-buffer mode prefetch is re-evaluated on every read attempt,
                        // before the buffer is inspected; channel is still null on the first pass.
                        if (ConfigManager.dynJbPrefetchFromEmptyBuf)
                            dynPrefetchHandling(channel);

                        if (jBuf.Count > 0)
                        {
                            SoundData s = jBuf.Values[0];
                            Int64 seqNoToPlay = jBuf.Keys[0];

                            channel = s.Channel;
                            byte[] dt = s.getSoundDataFromBuff();

                            // Fill-ins already played count toward the expected number. With last
                            // fetched 50 and head 53 at prefetch 4, 51 and 52 are filled (the
                            // limit is 50+2), then 53 plays.
                            Int64 seqNoExpected = lastSeqNoFetchFromJBuf + lastPacketGap + 1;

                            if (ConfigManager.compensateLostFrames && seqNoToPlay > seqNoExpected && seqNoExpected <= (lastSeqNoFetchFromJBuf + (int)Math.Ceiling(currentPrefetchSize / 2d)))
                            {
                                lastPacketGap++;

                                // The first compensateByRepeatNos positions of a gap repeat the
                                // last frame if one exists; later ones get silence. The head frame
                                // stays buffered either way.
                                if (seqNoExpected <= (lastSeqNoFetchFromJBuf + ConfigManager.compensateByRepeatNos) && lastData != null)
                                {
                                    data = lastData;
                                    playStats.playLastFrameAgain++;
                                    if (ConfigManager.logRxGetDataFromBuff)
                                        ClientWarningManager.get().reportTrace("RX63 getBuf LossRepeatLast " + " sn " + seqNoExpected.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());
                                }
                                else
                                {
                                    // Zero bytes with the same length as the stored head frame.
                                    data = new byte[dt.Length];
                                    playStats.silenceFrames++;
                                    if (ConfigManager.logRxGetDataFromBuff)
                                        ClientWarningManager.get().reportTrace("RX64 getBuf LossSilence " + " sn " + seqNoExpected.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());
                                }

                                dataReady = true;
                            }
                            else
                            {
                                // A real frame is consumed: the gap counter resets and
                                // lastSeqNoFetchFromJBuf advances, so older frames arriving later
                                // are rejected by addDataToBuff.
                                lastPacketGap = 0;

                                jBuf.RemoveAt(0);
                                lastSeqNoFetchFromJBuf = seqNoToPlay;
                                decoderType = s.FType;
                                playSilence = s.PlaySilence;

                                // Taking the last frame with prefetch enabled sets buffering and
                                // counts a prefetch start.
                                if (jBuf.Count == 0 && ConfigManager.jbPrefetch)
                                {
                                    setBuffering(true);
                                    if (ConfigManager.logPrefetchStartStop)
                                        ClientWarningManager.get().reportTrace("RX61 StartPrefetch snd " + m_senderId + " ch " + channel + " prefetchSize " + currentPrefetchSize.ToString() + " jBufMaxSize " + ConfigManager.jBufMaxSize.ToString() + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                                    playStats.prefetchStarted++;
                                }

                                // With reorderCompressedFrames the buffer holds encoded frames,
                                // which are decoded here; otherwise the stored bytes are returned
                                // unchanged in the else branch.
                                if (ConfigManager.reorderCompressedFrames)
                                {
                                    int i;
                                    float[] floats = new float[1];
                                    SoundFilter sf = buffOwner.getSoundFilter(channel, senderId);

                                    if (decoderType == VoiceConfTypes.SoundFormatterType.PCM_UNCOMPRESSED)
                                    {
                                        data = dt;
                                        dataReady = true;
                                    }
                                    else
                                    {
                                        // Linear search of the owner's decoders for a matching
                                        // formatter type. If none matches, Speex and Opus use
                                        // per-sender decompressors from VoiceManager, and any
                                        // other type yields no data.
                                        DeCompress[] dcmp = buffOwner.decompArrayList;
                                        for (i = 0; i < dcmp.Length; i++)
                                            if (dcmp[i].formaterType == decoderType)
                                                break;

                                        if (i < dcmp.Length)
                                        {
                                            data = dcmp[i].DeCompSound(buffOwner.compressWaveFormat, dt, dt.Length);
                                            dataReady = true;
                                        }
                                        else if (decoderType == VoiceConfTypes.SoundFormatterType.SPEEX)
                                        {
                                            floats = buffOwner.vm.getSpeexDecompressor(this.senderId).DecompressSound(dt);
                                            data = buffOwner.ConvertFloatArrayToByteArray(floats);
                                            dataReady = true;
                                        }
                                        else if (decoderType == VoiceConfTypes.SoundFormatterType.OPUS)
                                        {
                                            OpusDotNet.OpusDecoder dec = buffOwner.vm.getOpusDecompressor(this.senderId);
                                            int numberOfSamples;
                                            data = dec.Decode(dt, dt.Length, out numberOfSamples);
                                            // The output array is truncated to numberOfSamples
                                            // entries.
                                            Array.Resize(ref data, numberOfSamples);
                                            dataReady = true;
                                        }
                                        else
                                        {
                                            dataReady = false;
                                        }
                                    }

                                    // DelOldest shrinking discards every
                                    // shrinkToPrefetchDelOldestInterval-th decoded frame while
                                    // length exceeds the target, then loops to take the next one;
                                    // with interval 5, every fifth frame is dropped.
                                    if (shrinkToPrefetchOngoing && ConfigManager.shrinkToPrefetchDelOldest)
                                    {
                                        shrinkToPrefetchDelOldestIntervalCounter++;
                                        if (shrinkToPrefetchDelOldestIntervalCounter >= ConfigManager.shrinkToPrefetchDelOldestInterval)
                                        {
                                            shrinkToPrefetchDelOldestIntervalCounter = 0;

                                            if (jBuf.Count > currentPrefetchSize)
                                            {
                                                loop = true;
                                                dataReady = false;
                                                playStats.shrinkFrameDeleted += 1;
                                            }
                                            else
                                            {
                                                shrinkToPrefetchOngoing = false;
                                                TimeSpan span = DateTime.Now - shrinkToPrefetchTime;

                                                if (ConfigManager.logRxGetDataFromBuff)
                                                    ClientWarningManager.get().reportTrace("RX52 getBuf SHRINK_END " + span.TotalMilliseconds.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());
                                            }
                                        }
                                    }
                                    else if (shrinkToPrefetchOngoing && ConfigManager.shrinkToPrefetchDelSilence)
                                    {
                                        // Silence shrinking at playback measures the decoded frame
                                        // the same way addDataToBuff does and discards it below
                                        // pcmSilenceLevel, looping to the next frame.
                                        if (jBuf.Count > currentPrefetchSize)
                                        {
                                            int calcVal = 0;
                                            int maxVal = 0;
                                            for (int n = 0; n < data.Length; n += 2)
                                            {
                                                int value = Math.Abs((Int16)((data[n + 1] << 8) | data[n]));
                                                if (value > maxVal)
                                                    maxVal = value;
                                            }

                                            int meanVal = 0;
                                            int sum = 0;
                                            for (int n = 0; n < data.Length; n += 2)
                                            {
                                                int value = Math.Abs((Int16)((data[n + 1] << 8) | data[n]));
                                                sum += value;
                                            }
                                            meanVal = sum / (data.Length / 2);

                                            if (ConfigManager.calcAvgPcmSampleValue)
                                                calcVal = meanVal;
                                            else
                                                calcVal = maxVal;

                                            if (ConfigManager.logRxAddDataToBuf)
                                                ClientWarningManager.get().reportTrace("RX54 getBuf SHRINK_calcVal " + calcVal.ToString() + " ( meanVal " + meanVal.ToString() + " maxVal " + maxVal.ToString() + " border " + ConfigManager.pcmSilenceLevel.ToString() + " ) snd " + m_senderId + " ch " + channel);

                                            if (calcVal < ConfigManager.pcmSilenceLevel)
                                            {
                                                loop = true;
                                                dataReady = false;

                                                if (ConfigManager.logRxAddDataToBuf)
                                                    ClientWarningManager.get().reportTrace("RX51 getBuf SHRINK_SKIP_SILENCE " + " sn " + seqNoToPlay.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                                                playStats.shrinkFrameDeleted += 1;
                                            }
                                        }
                                        else
                                        {
                                            shrinkToPrefetchOngoing = false;
                                            TimeSpan span = DateTime.Now - shrinkToPrefetchTime;

                                            if (ConfigManager.logRxGetDataFromBuff)
                                                ClientWarningManager.get().reportTrace("RX52 getBuf SHRINK_END " + span.TotalMilliseconds.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());
                                        }
                                    }

                                    // A voiced frame after a silent one starts a fade-in on this
                                    // channel's SoundFilter, whose state carries over between
                                    // calls.
                                    if (dataReady)
                                    {
                                        if (!playSilence && sf.lastBufferWasSilent)
                                        {
                                            sf.initFadeSound();
                                        }

                                        if (sf.fadingSound)
                                        {
                                            // Speex output is already in floats from its
                                            // decompressor; other types are converted from bytes
                                            // before fading.
                                            switch (decoderType)
                                            {
                                                case VoiceConfTypes.SoundFormatterType.SPEEX:
                                                    break;
                                                default:
                                                    floats = buffOwner.ConvertByteArrayToFloatArray(data);
                                                    break;
                                            }
                                            floats = sf.fadeSound(floats, 25, SoundFilter.FadeDirection.In);

                                            data = buffOwner.ConvertFloatArrayToByteArray(floats);
                                            playStats.fadeSound++;
                                        }

                                        // Frames marked playSilence are replaced by the filter's
                                        // silent buffer and counted as silence.
                                        if (playSilence)
                                        {
                                            data = sf.getSilentBuffer(data);
                                            playStats.silenceFrames++;
                                        }


                                        if (data.Length != 0)
                                            dataReady = true;

                                        // Remembers whether this frame was silent, so the next
                                        // voiced frame triggers a fade-in.
                                        sf.lastBufferWasSilent = playSilence;
                                    }
                                }
                                else
                                {
                                    // for compressor outside no compress type is known
                                    //
                                    ClientWarningManager.get().reportTrace("RX93 getBuf JB after decoder sn " + seqNoToPlay.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                                    // The stored array itself is returned, since
                                    // getSoundDataFromBuff does not copy.
                                    data = dt;
                                    dataReady = true;
                                }

                                // A clone is kept so later repeats for lost frames are not
                                // affected if the caller changes the returned array.
                                if (dataReady)
                                {
                                    TimeSpan ts = DateTime.Now - VoiceManager.appStartTime;
                                    TimeSpan diff = DateTime.Now - getDataFromBufTime;

                                    if (ConfigManager.logRxGetDataFromBuff)
                                        ClientWarningManager.get().reportTrace("RX60 getBuf OK " + diff.TotalMilliseconds.ToString() + " sn " + seqNoToPlay.ToString() + " ts " + ts.TotalMilliseconds.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                                    getDataFromBufTime = DateTime.Now;
                                    lastData = (byte[])data.Clone();
                                }
                            }
                        }
                        else
                        {
                            if (ConfigManager.logRxGetDataFromBuff)
                                ClientWarningManager.get().reportTrace("RX62 getBuf BUF_WAS_EMPTY snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                            dataReady = false;
                        }
                    }
                }

                // Post-processing runs outside the lock and only touches the local data and the
                // recording cache.
                if (dataReady)
                {
                    if ((data.Length % 2) == 1) // recorderAudioConverter needs bufSize to be a multiple of 2
                    {
                        // For 5 bytes the result has 6. Bytes 4–5 become copies of bytes 2–3, so
                        // the last sample repeats the previous one and the original odd last byte
                        // is overwritten.
                        byte[] newData = new byte[data.Length + 1];
                        data.CopyTo(newData, 0);
                        newData[newData.Length - 2] = newData[newData.Length - 4]; // interpolation (over 2 bytes, as sample is 16bit)
                        newData[newData.Length - 1] = newData[newData.Length - 3]; // interpolation
                        data = newData;
                    }

                    // While recording from a remote LINKBOX channel, each delivered frame is also
                    // queued, and only the latest channel name is kept for all of them.
                    if (buffOwner.vm.RecordingStatus.IsRecordingFromRemote && buffOwner.vm.getCurrentChannelType() == ChannelType.LINKBOX)
                    {
                        cachedChannelName = channel;
                        cachedAudioData.Enqueue(data);
                    }
                }

                return dataReady;
            }
            catch (Exception exc)
            {
                ClientWarningManager.get().reportException(exc, "PlaySnd getDataFromBuff exception: ");
                return false;
            }
        }

        /// <summary>
        /// Drains the recording queue one frame at a time in FIFO order. When nothing is queued it
        /// returns false with an empty array and an empty channel name. It takes no lock.
        /// </summary>
        public bool getDataFromFifoBuff(out byte[] data, out String channel)
        {
            if (cachedAudioData.Count > 0)
            {
                data = cachedAudioData.Dequeue();
                channel = cachedChannelName;
            }
            else
            {
                data = new byte[0];
                channel = "";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adjusts currentPrefetchSize by one step at a time, between minDynJbPrefetchSize and
        /// maxDynJbPrefetchSize; jitter mode runs if enabled, otherwise empty-buffer mode.
        /// </summary>
        public void dynPrefetchHandling(String channel)
        {
            int fetchSize;

            // old dynamic prefetch method:
            //
            if (ConfigManager.dynJbPrefetchFromJitter)
            {
                // Target is the minimum plus jitter in whole frames: min 2, jitter 25 ms,
                // frameInterval 20 → 2 + ceil(1.25) = 4.
                if (ConfigManager.dynJbPrefetchFromJitterUseLast)
                    fetchSize = ConfigManager.minDynJbPrefetchSize + (int)Math.Ceiling(newAbsJitter / ConfigManager.frameInterval);
                else
                    fetchSize = ConfigManager.minDynJbPrefetchSize + (int)Math.Ceiling(jitter / ConfigManager.frameInterval);

                playStats.lastCalcPrefetch = fetchSize;

                dynPrefetchFrameCount++;

                if (jBuf.Count < minJbSizeLastInterval)
                    minJbSizeLastInterval = jBuf.Count;
                playStats.minJbLenLastInt = minJbSizeLastInterval;
                if (jBuf.Count > playStats.maxJbLenLastInt)
                    playStats.maxJbLenLastInt = jBuf.Count;

                // Shrinking can also start when a full down interval passes and the buffer never
                // dropped to the current target, provided shrinkDynPrefetch and a shrink method
                // are enabled.
                if (!shrinkToPrefetchOngoing && ConfigManager.shrinkDynPrefetch)
                {

                    if (!shrinkToPrefetchOngoing && dynPrefetchFrameCount > ConfigManager.dynPrefetchDownInt && minJbSizeLastInterval > currentPrefetchSize)
                    {
                        if (ConfigManager.shrinkToPrefetchDelSilence || ConfigManager.shrinkToPrefetchDelOldest)
                        {
                            shrinkToPrefetchOngoing = true;
                            TimeSpan span = DateTime.Now - shrinkToPrefetchTime;

                            if (ConfigManager.logRxAddDataToBuf && ConfigManager.shrinkToPrefetchDelOldest)
                                ClientWarningManager.get().reportTrace("RX55 SHRINK_START shrinkDynPrefetch " + span.TotalMilliseconds.ToString() + " prefetchSize " + currentPrefetchSize.ToString() + " avgJbLen " + avgJbLen.ToString() + " jBufMaxSize " + ConfigManager.jBufMaxSize.ToString() + " shrinkToPrefetchBorder " + ConfigManager.shrinkToPrefetchBorder.ToString() + " shrinkDelOldest " + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());
                            else if (ConfigManager.logRxAddDataToBuf && ConfigManager.shrinkToPrefetchDelSilence)
                                ClientWarningManager.get().reportTrace("RX55 SHRINK_START shrinkDynPrefetch " + span.TotalMilliseconds.ToString() + " prefetchSize " + currentPrefetchSize.ToString() + " avgJbLen " + avgJbLen.ToString() + " jBufMaxSize " + ConfigManager.jBufMaxSize.ToString() + " shrinkToPrefetchBorder " + ConfigManager.shrinkToPrefetchBorder.ToString() + " shrinkOnSilence " + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString() + " " + getSeqNosInJBuf());

                            shrinkToPrefetchTime = DateTime.Now;
                            playStats.shrinkJbStarted++;
                        }
                    }
                }

                // Every dynPrefetchUpInt calls one up-vote decays, so isolated spikes do not add
                // up.
                if (dynPrefetchFrameCount % ConfigManager.dynPrefetchUpInt == 0)
                    if (dynPrefetchUpCount > 0)
                        dynPrefetchUpCount--;

                // A target above the current size votes up unless a loss was flagged since the
                // last call. After more than dynPrefetchUpNos votes (UpNos 3 → on the fourth) the
                // size grows by one and the interval restarts.
                if (fetchSize > currentPrefetchSize)
                {
                    if (!dynPrefetchPacketLoss)
                    {
                        dynPrefetchUpCount++;

                        if (dynPrefetchUpCount > ConfigManager.dynPrefetchUpNos)
                        {
                            dynPrefetchUpCount = 0;
                            dynPrefetchFrameCount = 0;
                            minJbSizeLastInterval = ConfigManager.jBufMaxSize;

                            playStats.maxJitterLastInt = 0;
                            playStats.maxJbLenLastInt = 0;

                            if (currentPrefetchSize < ConfigManager.maxDynJbPrefetchSize)
                            {
                                currentPrefetchSize++;
                                if (ConfigManager.logRxAddDataToBuf)
                                    ClientWarningManager.get().reportTrace("RX95 DYN_PREFETCH UP prefetchSize " + currentPrefetchSize.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString());
                            }
                        }
                    }
                }

                // After dynPrefetchDownInt calls the size shrinks by one if the rounded-up average
                // length is below it or the buffer stayed above the minimum, and no up-votes are
                // pending; the interval restarts either way.
                if (dynPrefetchFrameCount > ConfigManager.dynPrefetchDownInt)
                {
                    if ((int)Math.Ceiling(avgJbLen) < currentPrefetchSize || minJbSizeLastInterval > ConfigManager.minDynJbPrefetchSize)
                    {
                        if (currentPrefetchSize > ConfigManager.minDynJbPrefetchSize && dynPrefetchUpCount == 0)
                        {
                            currentPrefetchSize--;

                            if (ConfigManager.logRxAddDataToBuf)
                                ClientWarningManager.get().reportTrace("RX96 DYN_PREFETCH DOWN prefetchSize " + currentPrefetchSize.ToString() + " jbLen " + jBuf.Count.ToString() + " snd " + m_senderId + " ch " + channel);
                        }
                    }

                    dynPrefetchFrameCount = 0;
                    minJbSizeLastInterval = ConfigManager.jBufMaxSize;
                    playStats.maxJitterLastInt = 0;
                    playStats.maxJbLenLastInt = 0;

                }

                playStats.prefetchSize = currentPrefetchSize;
                // The loss flag only blocks the up-vote of the call that follows it.
                dynPrefetchPacketLoss = false;
            }
            else if (ConfigManager.dynJbPrefetchFromEmptyBuf)
            {
                // new dynamic prefetch method:
                //
                dynPrefetchFrameCount++;

                if (jBuf.Count < minJbSizeLastInterval)
                    minJbSizeLastInterval = jBuf.Count;

                if (jBuf.Count > 0)
                {
                    if (dynPrefetchFrameCount % ConfigManager.dynPrefetchUpInt == 0)
                    {
                        // Here the loss flag set by addDataToBuff is cleared only every
                        // dynPrefetchUpInt calls.
                        dynPrefetchUpCount = dynPrefetchUpCount > 0 ? dynPrefetchUpCount - 1 : 0;
                        dynPrefetchPacketLoss = false;
                    }

                    if (dynPrefetchFrameCount > ConfigManager.dynPrefetchDownInt)
                    {
                        // A decrease needs a whole interval with no empty read (minimum above 0)
                        // and no pending up-votes.
                        if (dynPrefetchUpCount == 0 && minJbSizeLastInterval > 0)
                        {
                            if (currentPrefetchSize > ConfigManager.minDynJbPrefetchSize)
                            {
                                currentPrefetchSize--;

                                if (ConfigManager.logRxAddDataToBuf)
                                    ClientWarningManager.get().reportTrace("RX96 DYN_PREFETCH DOWN prefetchSize " + currentPrefetchSize.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString());
                            }

                            playStats.prefetchSize = currentPrefetchSize;
                        }

                        dynPrefetchFrameCount = 0;
                        // The new interval's minimum starts at the current length, not at
                        // jBufMaxSize.
                        minJbSizeLastInterval = jBuf.Count;

                    }
                }
                else
                {
                    dynPrefetchFrameCount++;

                    if (jBuf.Count < minJbSizeLastInterval)
                        minJbSizeLastInterval = jBuf.Count;

                    if (!dynPrefetchPacketLoss)
                    {
                        dynPrefetchUpCount++;

                        // After more than dynPrefetchUpNos empty reads without a flagged loss, the
                        // size grows by one, capped at maxDynJbPrefetchSize.
                        if (dynPrefetchUpCount > ConfigManager.dynPrefetchUpNos)
                        {
                            dynPrefetchUpCount = 0;
                            dynPrefetchFrameCount = 0;
                            minJbSizeLastInterval = jBuf.Count;

                            if (currentPrefetchSize < ConfigManager.maxDynJbPrefetchSize)
                            {
                                currentPrefetchSize++;
                                if (ConfigManager.logRxAddDataToBuf)
                                    ClientWarningManager.get().reportTrace("RX95 DYN_PREFETCH UP prefetchSize " + currentPrefetchSize.ToString() + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count.ToString());
                            }

                            playStats.prefetchSize = currentPrefetchSize;

                        }
                    }
                }
            }
        }
    }
}

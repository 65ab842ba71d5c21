using System;
using System.Collections.Generic;
using System.Diagnostics;
using NetDataLib;

namespace VoiceConf
{
    /// <summary>
    /// Whether received audio is being recorded.
    /// </summary>
    class RecordingStatusInfo
    {
        public bool IsRecordingFromRemote { get; set; }
    }

    /// <summary>
    /// Holds the state shared by all senders: the channel type, the recording status and one
    /// Speex and one Opus decoder per sender, created on first request and kept, since a decoder
    /// carries state from frame to frame.
    /// </summary>
    class VoiceManager
    {
        public static DateTime appStartTime = Process.GetCurrentProcess().StartTime;

        public RecordingStatusInfo RecordingStatus = new RecordingStatusInfo();

        private ChannelType currentChannelType = ChannelType.CONFERENCE;
        private Dictionary<string, SpeexDecompressor> speexDecompressors = new Dictionary<string, SpeexDecompressor>();
        private Dictionary<string, OpusDotNet.OpusDecoder> opusDecompressors = new Dictionary<string, OpusDotNet.OpusDecoder>();

        public ChannelType getCurrentChannelType()
        {
            return currentChannelType;
        }

        public void setCurrentChannelType(ChannelType type)
        {
            currentChannelType = type;
        }

        public SpeexDecompressor getSpeexDecompressor(string senderId)
        {
            if (!speexDecompressors.ContainsKey(senderId))
                speexDecompressors[senderId] = new SpeexDecompressor();
            return speexDecompressors[senderId];
        }

        // Audio is 8000 Hz mono throughout.
        public OpusDotNet.OpusDecoder getOpusDecompressor(string senderId)
        {
            if (!opusDecompressors.ContainsKey(senderId))
                opusDecompressors[senderId] = new OpusDotNet.OpusDecoder(8000, 1);
            return opusDecompressors[senderId];
        }
    }
}

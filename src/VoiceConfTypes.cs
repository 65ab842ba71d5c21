namespace NetDataLib
{
    class VoiceConfTypes
    {
        /// <summary>
        /// How the bytes of a received frame are encoded.
        /// </summary>
        public enum SoundFormatterType
        {
            PCM_UNCOMPRESSED,
            ALAW,
            SPEEX,
            OPUS
        }
    }

    /// <summary>
    /// Kind of channel the voice manager is on.
    /// </summary>
    enum ChannelType
    {
        CONFERENCE,
        LINKBOX
    }
}

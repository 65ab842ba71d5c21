namespace VoiceConf
{
    /// <summary>
    /// Per channel and sender playout filter: remembers whether the last frame was silent, fades
    /// in the first real frame after it and makes silent frames.
    /// </summary>
    class SoundFilter
    {
        public enum FadeDirection
        {
            In
        }

        public bool lastBufferWasSilent = false;
        public bool fadingSound = false;

        // Samples of the current fade already passed, carried over from call to call.
        private int fadePosition = 0;

        public void initFadeSound()
        {
            fadingSound = true;
            fadePosition = 0;
        }

        /// <summary>
        /// Ramps the gain linearly from 0 to 1 over the first fadeLength samples after
        /// initFadeSound. Later samples pass unchanged.
        /// </summary>
        public float[] fadeSound(float[] samples, int fadeLength, FadeDirection direction)
        {
            for (int i = 0; i < samples.Length && fadePosition < fadeLength; i++, fadePosition++)
                samples[i] = samples[i] * fadePosition / fadeLength;

            if (fadePosition >= fadeLength)
                fadingSound = false;
            return samples;
        }

        /// <summary>
        /// Returns silence as long as the given frame.
        /// </summary>
        public byte[] getSilentBuffer(byte[] data)
        {
            return new byte[data.Length];
        }
    }
}

using System;
using System.Threading;
using NetDataLib;

namespace VoiceConf
{
    /// <summary>
    /// Receives a few 20 ms PCM frames from one sender, with frame 5 lost, frame 3 sent twice and
    /// frames 3 and 4 out of order, and plays them out once every 20 ms.
    /// </summary>
    class Program
    {
        static void Main()
        {
            VoiceManager vm = new VoiceManager();
            PlaySnd player = new PlaySnd(vm);
            SoundBuffer buffer = new SoundBuffer(player, "alice");
            buffer.setBuffering(true);

            long[] arrivals = { 1, 2, 4, 3, 3, 6, 7, 8 };
            for (int tick = 0; tick < arrivals.Length + 4; tick++)
            {
                if (tick < arrivals.Length)
                {
                    // Every sample of frame n has the value 100 * n.
                    byte[] frame = new byte[320];
                    for (int i = 0; i < frame.Length; i += 2)
                        BitConverter.GetBytes((short)(100 * arrivals[tick])).CopyTo(frame, i);
                    buffer.addDataToBuff(frame, arrivals[tick], "main", VoiceConfTypes.SoundFormatterType.PCM_UNCOMPRESSED, false);
                }

                // While prefetching, playout waits until enough frames are queued.
                if (buffer.getBuffering() && buffer.getWaitingChunks() < buffer.currentPrefetchSize)
                {
                    Console.WriteLine("tick " + tick + ": prefetching, " + buffer.getWaitingChunks() + " queued");
                }
                else
                {
                    buffer.setBuffering(false);
                    if (buffer.getDataFromBuff(out byte[] data, out string channel))
                        Console.WriteLine("tick " + tick + ": played " + data.Length + " bytes of sample value " + BitConverter.ToInt16(data, 0) + " on " + channel);
                }
                Thread.Sleep(20);
            }

            PlayStatisticsInfo stats = buffer.getPlayStats;
            Console.WriteLine("duplicates " + stats.packageRepeated + ", too late " + stats.skippedPackage + ", repeated for loss " + stats.playLastFrameAgain
                + ", silence " + stats.silenceFrames + ", prefetch restarts " + stats.prefetchStarted + ", jitter " + stats.jitter.ToString("F1") + " ms");
        }
    }
}

using System;

namespace VoiceConf
{
    /// <summary>
    /// Receives trace lines and exception reports, and writes each as one line to standard error.
    /// </summary>
    class ClientWarningManager
    {
        private static ClientWarningManager instance = new ClientWarningManager();

        public static ClientWarningManager get()
        {
            return instance;
        }

        public void reportTrace(string text)
        {
            Console.Error.WriteLine(text);
        }

        public void reportException(Exception exc, string text)
        {
            Console.Error.WriteLine(text + exc.GetType().Name + ": " + exc.Message);
        }
    }
}

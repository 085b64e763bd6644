/*
 * Hands log messages to displayMessage while it is started; between Stop and Start they are
 * dropped.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        volatile bool started;

        public void Start()
        {
            started = true;
        }

        public void Stop()
        {
            started = false;
        }

        public void Log(string message)
        {
            if (started) displayMessage?.Invoke(message);
        }
    }
}

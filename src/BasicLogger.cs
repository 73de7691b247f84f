/*
 * Implements ILogger by writing to the console. All four levels go through one private Log method,
 * so the output does not show the level.
 */
using System;

namespace JalvoNia
{
    internal class BasicLogger : ILogger
    {
        public void LogDebug(string message, Exception e = null)
        {
            this.Log(message, e);
        }

        public void LogError(string message, Exception e = null)
        {
            this.Log(message, e);
        }

        public void LogInfo(string message, Exception e = null)
        {
            this.Log(message, e);
        }

        public void LogWarning(string message, Exception e = null)
        {
            this.Log(message, e);
        }

        private void Log(string message, Exception e = null)
        {
            if (e == null)
            {
                Console.WriteLine("message: " + message);
                return;
            }
            // With an exception, only its Message is appended after a tab, so the stack trace is
            // not written.
            Console.WriteLine("message: " + message + "\tException:" + e.Message);
        }
    }
}

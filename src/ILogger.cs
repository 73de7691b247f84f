/*
 * Four level-named logging methods, each taking a message and an optional exception that defaults
 * to null.
 */
using System;

namespace JalvoNia
{
    public interface ILogger
    {
        void LogDebug(string message, Exception e = null);

        void LogInfo(string message, Exception e = null);

        void LogWarning(string message, Exception e = null);

        void LogError(string message, Exception e = null);
    }
}

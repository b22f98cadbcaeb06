/*
 * Logging for the rest of the code goes through one shared logger. Its info, error and exception
 * calls each reach both the engine log and a per-level line in a file. GLog prefixes a tag, and
 * UDebug prints to the engine log only. File writes look up the persistent path on every call,
 * through PersistentPath, so lines begin to appear once that path is set.
 */
using System;
using System.IO;
using UnityEngine;

namespace Common
{
    // Formats a message, sends it to the engine log and appends it to log.txt under the
    // persistent path.
    public class ULogFile
    {
        /// <summary>
        /// Write locks on this one instance, so lines from several threads are appended one at a
        /// time.
        /// </summary>
        public static readonly ULogFile sharedInstance = new ULogFile();

        public void Log(string format, params object[] args)
        {
            string msg = Format(format, args);
            Debug.Log(msg);
            Write("I", msg);
        }

        public void LogError(string format, params object[] args)
        {
            string msg = Format(format, args);
            Debug.LogError(msg);
            Write("E", msg);
        }

        public void LogException(Exception e)
        {
            Debug.LogException(e);
            Write("X", e.ToString());
        }

        // A log line under a tag, such as "TD" for the SDK's events.
        public void GLog(string tag, string format, params object[] args)
        {
            // The message is formatted here, and Log gets it with no arguments, so braces in the
            // result aren't parsed again. GLog("TD", "x {0}", 5) logs "[TD] x 5".
            Log("[" + tag + "] " + Format(format, args));
        }

        static string Format(string format, object[] args)
        {
            // With no arguments the text is returned untouched, so "{a}" logs as given. With
            // arguments it must be a valid format string, or string.Format throws.
            return args != null && args.Length > 0 ? string.Format(format, args) : format;
        }

        void Write(string level, string msg)
        {
            try
            {
                string dir = PersistentPath.persistentDataPath;
                // Nothing reaches the file while the persistent path is unset or empty.
                if (string.IsNullOrEmpty(dir)) return;
                Directory.CreateDirectory(dir);
                lock (this)
                {
                    // Each line is a local time, the level letter and the message, e.g.
                    // "14:03:07.250 E message".
                    File.AppendAllText(Path.Combine(dir, "log.txt"), string.Format("{0:HH:mm:ss.fff} {1} {2}\n", DateTime.Now, level, msg));
                }
            }
            catch (IOException)
            {
            }
        }
    }

    public static class UDebug
    {
        public static void Print(string format, params object[] args)
        {
            Debug.Log(args != null && args.Length > 0 ? string.Format(format, args) : format);
        }
    }

    public static class PersistentPath
    {
        public static string persistentDataPath { get { return Application.persistentDataPath; } }
    }
}

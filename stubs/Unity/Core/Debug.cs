// Stand-in for UnityEngine's Debug (Unity does not run here): messages go to UnityHost.Log and the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, null);

        /// <summary>
        /// The context object is ignored in this stub, whereas Unity uses it to link the message to
        /// that object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);

        public static void LogWarning(object message) => Write(LogType.Warning, message, null);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);

        public static void LogError(object message) => Write(LogType.Error, message, null);

        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);

        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);

        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);

        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);

        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);

        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);

        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
        }

        public static void Assert(bool condition) => Assert(condition, "Assertion failed");

        /// <summary>
        /// This stub always checks the condition, while in Unity, Debug.Assert calls are compiled
        /// away unless UNITY_ASSERTIONS is defined.
        /// </summary>
        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, null);
            }
        }

        public static void Assert(bool condition, Object context) => Assert(condition, "Assertion failed");

        public static void Assert(bool condition, object message, Object context) => Assert(condition, message);

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            string tag = type == LogType.Log ? "[Log] "
                : type == LogType.Warning ? "[Warning] "
                : type == LogType.Exception ? "[Exception] "
                : "[Error] ";
            lock (UnityHost.Log)
            {
                UnityHost.Log.Add(tag + text);
            }

            if (!UnityHost.Quiet)
            {
                if (type == LogType.Log || type == LogType.Warning)
                {
                    Console.WriteLine(tag + text);
                }
                else
                {
                    Console.Error.WriteLine(tag + (stackTrace ?? text));
                }
            }

            Application.RaiseLog(text, stackTrace ?? string.Empty, type);
        }
    }
}

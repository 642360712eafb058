/*
 * Sends every message to up to three places: the on_message_log callback when one is set, the
 * console, and NLog at Debug level. Messages go to a logger named after the given type, or to
 * "MainApp" when none is given. Exceptions go to a logger named "Error". Only the overloads that
 * take args pass the message through string.Format.
 */
using System;
using NLog;

namespace Ora_To_MSSQL_QUALENIA
{
    class StaticLogger
    {
        /// <summary>
        /// Optional callback that receives each message first; it is skipped while null.
        /// </summary>
        public static Action<string> on_message_log;

        /// <summary>
        /// Called with args, this forwards to the (Type, string, params) overload; Log("text")
        /// alone binds to the next overload, so braces in plain text are not formatted.
        /// </summary>
        public static void Log(string Message, params object[] args)
        {
            Log(null, Message, args);
        }

        public static void Log(string Message)
        {
            Log(null, Message);
        }

        /// <summary>
        /// The message is formatted with args; braces that do not match the arguments make
        /// string.Format throw FormatException.
        /// </summary>
        public static void Log(Type T, string Message, params object[] args)
        {
            if (on_message_log != null)
                on_message_log(string.Format(Message, args));

            Console.WriteLine(string.Format(Message, args));

            if (T != null)
                NLog.LogManager.GetLogger(T.FullName).Debug(string.Format(Message, args));
            else
                NLog.LogManager.GetLogger("MainApp").Debug(string.Format(Message, args));
            
        }

        /// <summary>
        /// Save Log to File
        /// </summary>
        /// <param name="T"></param>
        /// <param name="Message"></param>
        public static void Log(Type T, string Message)
        {
            if (on_message_log != null)
                on_message_log(Message);

            Console.WriteLine(Message);

            if(T!= null)
                NLog.LogManager.GetLogger(T.FullName).Debug(Message);
            else
                NLog.LogManager.GetLogger("MainApp").Debug(Message);
        }

        public static void LogError(Type T, string Message)
        {           
            if (on_message_log != null)
                on_message_log(Message);
           
            // T must not be null here, unlike in Log, because its FullName is read directly.
            NLog.LogManager.GetLogger(T.FullName).Debug(Message);
            Console.WriteLine(Message);
        }

        public static void LogError(Exception e)
        {
            // The stack trace is appended after the message, each followed by a line break.
            string Message = e.Message +"\r\n"+ e.StackTrace  +"\r\n";

            if (on_message_log != null)
                on_message_log(Message);

            NLog.LogManager.GetLogger("Error").Debug(Message);
            Console.WriteLine(Message);
        }
    }
}

/*
 * Creates named loggers that prefix each line with the logger's name. Each line goes to the
 * debugger output, and also to the console when a debugger is attached or the process is
 * interactive.
 */
using System;
using System.Diagnostics;

namespace ElroZo.Api
{
    public class LoggerFactory
    {
        /// <summary>
        /// The step-through attribute keeps debuggers from stepping into logging calls.
        /// </summary>
        [DebuggerStepThrough]
        public static Logger Create(string name)
        {
            return new LoggerImpl(name);
        }
    }
    
    internal class LoggerImpl : Logger
    {
        private readonly string _name;

        [DebuggerStepThrough]
        public LoggerImpl(string name)
        {
            _name = name;
        }

        [DebuggerStepThrough]
        public void Message(string msg)
        {
            var message = _name + ": " + msg;
            if (Debugger.IsAttached || Environment.UserInteractive)
            {
                Console.WriteLine(message);
            }
            SafeNativeMethods.OutputDebugString(message);
        }

        [DebuggerStepThrough]
        public void Message(string msg, object arg0)
        {
            // The formatting overloads go through string.Format, so braces in msg are
            // placeholders: Message("took {0} ms", 5) writes "name: took 5 ms".
            Message(string.Format(msg, arg0));
        }

        [DebuggerStepThrough]
        public void Message(string msg, object arg0, object arg1)
        {
            Message(string.Format(msg, arg0, arg1));
        }

        [DebuggerStepThrough]
        public void Message(string msg, object arg0, object arg1, object arg2)
        {
            Message(string.Format(msg, arg0, arg1, arg2));
        }

        [DebuggerStepThrough]
        public void Message(string msg, object[] args)
        {
            Message(string.Format(msg, args));
        }

        /// <summary>
        /// Chosen over the object overload when the second argument is an Exception. The debugger
        /// gets the message and the full exception text as two separate strings.
        /// </summary>
        [DebuggerStepThrough]
        public void Message(string msg, Exception ex)
        {
            var message = _name + ": " + msg + ": " + ex.Message;
            if (Debugger.IsAttached || Environment.UserInteractive)
            {
                Console.WriteLine(message);
                Console.WriteLine(ex.ToString());
            }
            SafeNativeMethods.OutputDebugString(message);
            SafeNativeMethods.OutputDebugString(ex.ToString());
        }
    }
}

using System;
using System.IO;
using welvanix.core.framework.interfaces;
using welvanix.core.framework.interfaces.environment;

namespace welvanix.core.framework.services.environment
{
    /// <summary>
    /// Serializes console access with separate locks for reading and writing, so a blocked ReadLine
    /// never holds up output from other threads.
    /// </summary>
    public sealed class ConsoleService : Service, IConsole
    {
        #region Fields

        private readonly object readAccess = new object();
        private readonly object writeAccess = new object();

        #endregion Fields

        #region Constructors

        public ConsoleService()
        {
            try
            {
                // Setting the encoding can throw when no console is attached; the failure is
                // swallowed so the service can still be built, keeping the default encoding.
                Console.OutputEncoding = System.Text.Encoding.UTF8;
            }
            catch
            {
            }
        }

        #endregion Constructors

        #region IConsole Members

        /// <summary>
        /// Reads a line from standard input.
        /// </summary>
        /// <returns>
        /// A line from standard input, or null if the end of standard input
        /// is reached.
        /// </returns>
        public string ReadLine()
        {
            lock (readAccess)
                return Console.ReadLine();
        }

        /// <summary>
        /// Reads line from input without show the password
        /// </summary>
        /// <returns>Text user write on command line (hidden)</returns>
        public string ReadPassword()
        {
            // Echo is hidden by swapping standard output for a throwaway writer until Enter is
            // pressed; output written by other threads meanwhile is discarded too.
            var currentOutputWriter = Console.Out;
            Console.SetOut(new StringWriter());

            var content = string.Empty;

            while (true)
            {
                var keyInfo = Console.ReadKey();

                if (keyInfo.Key == ConsoleKey.Enter)
                    break;
                // Backspace on empty input is ignored; characters from 0x20 to 0xFE are kept and
                // all other keys, such as arrows and control keys, are dropped.
                if (keyInfo.Key == ConsoleKey.Backspace && content.Length > 0)
                    content = content.Substring(0, content.Length - 1);
                else if (keyInfo.KeyChar >= 0x20 && keyInfo.KeyChar <= 0xfe)
                    content += keyInfo.KeyChar.ToString();
            }

            // Restoring the writer must come before the newline, otherwise the line break would go
            // into the discarded writer.
            Console.SetOut(currentOutputWriter);

            WriteLine(string.Empty);

            return content;
        }

        /// <summary>
        /// Write a string to standard output.
        /// </summary>
        /// <param name="text">The string to write.</param>
        public void Write(string text)
        {
            lock (writeAccess)
                Console.Write(text);
        }

        /// <summary>
        /// Write a string to standard output.
        /// </summary>
        /// <param name="foreColor">Foreground color</param>
        /// <param name="backColor">Background color</param>
        /// <param name="text">The string to write.</param>
        public void Write(ConsoleColor foreColor, ConsoleColor backColor, string text)
        {
            // Synchronization
            lock (writeAccess)
            {
                // Define default colors
                var defaultForeColor = ConsoleColor.Gray;
                // Gray on black is only a fallback; when output is redirected colors are never
                // read or changed.
                var defaultBackColor = ConsoleColor.Black;

                // Change colors if needed
                if (!Console.IsOutputRedirected)
                {
                    defaultForeColor = Console.ForegroundColor;
                    defaultBackColor = Console.BackgroundColor;
                    Console.ForegroundColor = foreColor;
                    Console.BackgroundColor = backColor;
                }

                // Write output
                Console.Write(text);

                // Restore colors if needed
                if (!Console.IsOutputRedirected)
                {
                    Console.ForegroundColor = defaultForeColor;
                    Console.BackgroundColor = defaultBackColor;
                }
            }
        }

        /// <summary>
        /// Write a line of text.
        /// </summary>
        /// <param name="text">The string to write.</param>
        public void WriteLine(string text)
        {
            lock (writeAccess)
                Console.WriteLine(text);
        }

        /// <summary>
        /// Write a line of text to standard output.
        /// </summary>
        /// <param name="foreColor">Foreground color</param>
        /// <param name="backColor">Background color</param>
        /// <param name="text">The string to write.</param>
        public void WriteLine(ConsoleColor foreColor, ConsoleColor backColor, string text)
        {
            // The outer lock keeps the colored text and its line break together; Write takes the
            // same lock again, which a Monitor allows on one thread.
            lock (writeAccess)
            {
                Write(foreColor, backColor, text);
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Get list of base types implemented by overloaded class
        /// </summary>
        /// <returns>Type list</returns>
        public override System.Collections.Generic.IEnumerable<Type> GetImplementedFeatures()
        {
            return new[] { typeof(IConsole) };
        }

        #endregion IConsole Members
    }
}

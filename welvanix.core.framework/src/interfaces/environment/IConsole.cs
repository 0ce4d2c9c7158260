/*
 * Feature contract for console text: read a line or a password, and write text with or without a
 * line break, optionally in chosen foreground and background colors.
 */
using System;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    public interface IConsole : IFeature
    {
        string ReadLine();
        string ReadPassword();
        
        void Write(string text);
        void Write(ConsoleColor foreColor, ConsoleColor backColor, string text);

        void WriteLine(string text);
        void WriteLine(ConsoleColor foreColor, ConsoleColor backColor, string text);
    }
}

/*
 * Registers and unregisters a callback per file path name; the callback receives a string, and
 * unregistering takes the same path and delegate.
 */
using System;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.io
{
    public interface IFileWatcher : IFeature
    {
        void RegisterFileChangedHandler(string filePathName, Action<string> onFileChanged);
        void UnregisterFileChangedHandler(string filePathName, Action<string> onFileChanged);
    }
}

/*
 * A do-nothing IDisposable for places that need a disposable but have nothing to release.
 */
namespace welvanix.core.framework.stuff
{
    using System;

    public class EmptyDisposable : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

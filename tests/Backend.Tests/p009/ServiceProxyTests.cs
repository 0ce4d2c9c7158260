/*
 * Calls a Divider through two proxies: a bare BaseProxyService subclass and a
 * CallObserverProxyService. Each proxy must deliver the return value and the out parameter, and
 * the bare proxy must surface the target's own exception type.
 */
using System;
using welvanix.core.framework.services;
using Xunit;

namespace Backend.Tests.p009
{
    public class ServiceProxyTests
    {
        public sealed class Divider : Service
        {
            public int Divide(int dividend, int divisor, out int remainder)
            {
                remainder = dividend % divisor;
                return dividend / divisor;
            }
        }

        /// <summary>
        /// Adds nothing to the base class; it passes null and the target service to the base
        /// constructor.
        /// </summary>
        private sealed class PlainProxy(Service instance) : BaseProxyService<object>(null, instance)
        {
        }

        [Fact]
        public void ProxiedCallsReturnOutValuesAndTheTargetsException()
        {
            var divider = (Divider)new PlainProxy(new Divider()).GetTransparentProxy();
            // 7 / 2 gives 3 with remainder 1, so the out value must reach the caller through the
            // proxy.
            Assert.Equal(3, divider.Divide(7, 2, out var remainder));
            Assert.Equal(1, remainder);
            // The caller sees DivideByZeroException itself, not a reflection wrapper around it.
            Assert.Throws<DivideByZeroException>(() => divider.Divide(1, 0, out _));

            // The observer proxy is created with a ten-second span and a null second argument; 9 /
            // 2 gives 4 with remainder 1.
            var observed = (Divider)CallObserverProxyService.CreateProxy(TimeSpan.FromSeconds(10), null, new Divider());
            Assert.Equal(4, observed.Divide(9, 2, out remainder));
            Assert.Equal(1, remainder);
        }
    }
}

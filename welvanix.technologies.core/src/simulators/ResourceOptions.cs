/*
 * Base settings for the simulators: a result cap, tree depth and width limits, and a per-result
 * callback that does nothing by default.
 */
using System;

namespace welvanix.technologies.core.simulators
{
    /// <summary>
    ///     Provides settings for resource simulations.
    /// </summary>
    public abstract class ResourceOptions<TResult>
    {
        public long MaxResultCount { get; set; }
        public int MaxDepth { get; set; }

        public int MaxWidth { get; set; }

        public Action<TResult> SaveOneResult { get; set; } = uri => { };
    }
}

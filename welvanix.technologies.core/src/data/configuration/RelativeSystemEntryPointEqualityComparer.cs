using System;
using System.Collections.Generic;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.data.configuration
{
    /// <summary>
    /// Two relative entry points are equal when they name the same entry point and the same
    /// relative URI (case-insensitive).
    /// </summary>
    public sealed class RelativeSystemEntryPointEqualityComparer : IEqualityComparer<RelativeSystemEntryPointData>
    {
        public bool Equals(RelativeSystemEntryPointData x, RelativeSystemEntryPointData y)
            => ReferenceEquals(x, y) || (x != null && y != null && x.SystemEntryPointId == y.SystemEntryPointId && string.Equals(x.RelativeUri ?? string.Empty, y.RelativeUri ?? string.Empty, StringComparison.OrdinalIgnoreCase));

        public int GetHashCode(RelativeSystemEntryPointData obj)
            => obj == null ? 0 : obj.SystemEntryPointId ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.RelativeUri ?? string.Empty);
    }
}

/*
 * Sorts certificate list entries so option entries come first, and orders entries of the same type
 * ordinally by Name.
 */
using System;
using System.Collections;

namespace welvanix.core.configuration.ui.types
{
    /// <summary>
    /// Ordering comparer for CertificateItem.
    /// </summary>
    public sealed class CertificateItemComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            var xBase = x as CertificateItemBase;
            var yBase = y as CertificateItemBase;

            // Two nulls, or two objects that are not entries, also match here, because both sides
            // yield null.
            if (xBase?.GetType() == yBase?.GetType())
                return String.CompareOrdinal(xBase?.Name, yBase?.Name);

            // The types differ here. For example, option versus certificate gives -1, and
            // certificate versus option gives 1.
            if (xBase is CertificateOptionItem)
                return -1;

            return 1;
        }
    }
}

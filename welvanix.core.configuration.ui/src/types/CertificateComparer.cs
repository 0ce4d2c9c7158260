/*
 * Orders X509Certificate2 objects ordinally by the display name that
 * CertificateToDisplayNameConverter produces for each.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using welvanix.core.configuration.ui.valueConverters;

namespace welvanix.core.configuration.ui.types
{
    public sealed class CertificateComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            // An argument that is not a certificate becomes null and is passed to the converter as
            // null.
            var xCert = x as X509Certificate2;
            var yCert = y as X509Certificate2;

            return String.CompareOrdinal(CertificateToDisplayNameConverter.Convert(xCert), CertificateToDisplayNameConverter.Convert(yCert));
        }
    }
}

/*
 * Turns an X509Certificate2 into display text: null gives "None", a certificate whose FriendlyName
 * is null, empty or whitespace shows its Subject, and any other shows its FriendlyName. The
 * binding entry point casts with as, so a bound value that is not a certificate also shows "None".
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Data;

namespace welvanix.core.configuration.ui.valueConverters
{
    [ValueConversion(typeof(X509Certificate2), typeof(string))]
    public sealed class CertificateToDisplayNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value as X509Certificate2);
        }

        public static string Convert(X509Certificate2 certificate)
        {
            if (certificate == null) { return "None"; }

            if (string.IsNullOrWhiteSpace(certificate.FriendlyName))
            {
                return certificate.Subject;
            }

            return certificate.FriendlyName;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

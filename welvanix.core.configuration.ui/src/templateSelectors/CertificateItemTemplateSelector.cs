/*
 * Picks a WPF data template for certificate list entries by their runtime type. CertificateItem
 * gets CertificateTemplate and CertificateOptionItem gets CertificateOptionTemplate. Any other
 * item, including null, gets DefaultTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using welvanix.core.configuration.ui.types;

namespace welvanix.core.configuration.ui.templateSelectors
{
    /// <summary>
    /// Selects DataTemplate based on the type of the object.
    /// </summary>
    public sealed class CertificateItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CertificateTemplate { get; set; }
        public DataTemplate CertificateOptionTemplate { get; set; }

        public DataTemplate DefaultTemplate { get; set; }

        /// <summary>
        /// A template property left unset makes this return null for that kind of item.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is CertificateItem)
                return CertificateTemplate;

            if (item is CertificateOptionItem)
                return CertificateOptionTemplate;

            return DefaultTemplate;
        }
    }
}

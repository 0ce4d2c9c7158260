/*
 * Extensions that add or remove Panel children chosen by element type.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace welvanix.core.configuration.ui.extensions
{
    public static class PanelExtensions
    {
        public static void AddIfNotPresent<T>(
            this Panel panel, 
            T element
        ) where T : UIElement
        {
            if (panel == null)
                throw new ArgumentNullException(nameof(panel));

            if (element == null)
                throw new ArgumentNullException(nameof(element));

            // This checks the type, not this instance: any existing child of type T or a subtype
            // blocks the add.
            if (panel.Children.OfType<T>().Any())
                return;

            panel.Children.Add(element);
        }

        public static void RemoveAll<T>(this Panel panel) 
            where T : UIElement
        {
            for(var i = 0; i < panel.Children.Count; i++)
            {
                if (panel.Children[i] is T)
                {
                    panel.Children.RemoveAt(i);
                    // RemoveAt shifts later children down by one, so stepping back keeps the next
                    // child from being skipped.
                    i--;
                }
            }
        }
    }
}

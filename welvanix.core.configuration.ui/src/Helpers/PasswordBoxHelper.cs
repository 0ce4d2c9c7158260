using System.Windows;
using System.Windows.Controls;

namespace welvanix.core.configuration.ui.Helpers
{
    /// <summary>
    /// A helper class that provides attached properties for binding the <see cref="PasswordBox"/>.
    /// </summary>
    /// <remarks>
    /// This is a security risk because it may increase the lifetime of the security string in your system memory.
    /// https://stackoverflow.com/questions/1483892/how-to-bind-to-a-passwordbox-in-mvvm
    /// </remarks>
    public static class PasswordBoxHelper
    {
        // an attached behavior
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached("Password", typeof(string), typeof(PasswordBoxHelper), new PropertyMetadata(string.Empty, onPasswordChanged));

        /// <summary>
        /// Holds the bound password. Changes to it are copied into the PasswordBox while
        /// BindPassword is true.
        /// </summary>
        public static string GetPassword(DependencyObject dp) { return (string)dp.GetValue(PasswordProperty); }

        public static void SetPassword(DependencyObject d, string value) { d.SetValue(PasswordProperty, value); }

        /// <summary>
        /// BindPassword has to become true before a Password value arrives. Values set while it is
        /// false are never copied into the box.
        /// </summary>
        public static readonly DependencyProperty BindPasswordProperty = DependencyProperty.RegisterAttached("BindPassword", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false, onBindPasswordChanged));
        /// <summary>
        /// Set for each box while a change typed into the box is being pushed out. This stops the
        /// change from being written back in.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingPasswordProperty = DependencyProperty.RegisterAttached("IsUpdatingPassword", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false));
        /// <summary>
        /// This event is used to update the password bound property in the view model, to our password changed method.
        /// </summary>
        private static void onPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = d as PasswordBox;
            // Ignored on anything that is not a PasswordBox, or when binding is off.
            if (passwordBox == null || !GetBindPassword(d))
            {
                return;
            }
            // remove the handler to avoid an infinite loop
            passwordBox.PasswordChanged -= handlePasswordChanged;

            // The handler is off while Password is assigned, so that assignment does not feed back
            // into the attached property. The -= and += pair also leaves exactly one subscription.
            string newPassword = (string)e.NewValue;
            // When the change came from the box itself, the same text is not written back. Writing
            // it back would reset the caret and raise PasswordChanged again.
            if (!GetIsUpdatingPassword(passwordBox))
            {
                passwordBox.Password = newPassword;
            }
            // add the password changed to update again if changed
            passwordBox.PasswordChanged += handlePasswordChanged;
        }
        public static bool GetBindPassword(DependencyObject d) { return (bool)d.GetValue(BindPasswordProperty); }
        public static void SetBindPassword(DependencyObject d, bool value) { d.SetValue(BindPasswordProperty, value); }
        /// <summary>
        /// Handles the bind password changed event.
        /// </summary>
        private static void onBindPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = d as PasswordBox;
            if (passwordBox == null)
                return;
            // Switching the flag off unsubscribes the handler and switching it on subscribes it,
            // so the box is never subscribed twice.
            bool oldValue = (bool)e.OldValue, newValue = (bool)e.NewValue;
            if (oldValue)
                passwordBox.PasswordChanged -= handlePasswordChanged;
            if (newValue)
                passwordBox.PasswordChanged += handlePasswordChanged;
        }
        private static bool GetIsUpdatingPassword(DependencyObject d) { return (bool)d.GetValue(IsUpdatingPasswordProperty); }
        private static void setIsUpdatingPassword(DependencyObject d, bool value) { d.SetValue(IsUpdatingPasswordProperty, value); }
        /// <summary>
        /// This method is invoked when the PasswordBox password property changes. Since
        /// PasswordBox's password property is read-only, this is a one-way action.
        /// </summary>
        private static void handlePasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            if (passwordBox == null)
            {
                return;
            }

            // set a flag to indicate that we are updating the password
            setIsUpdatingPassword(passwordBox, true);

            // push the new password into the Password property
            SetPassword(passwordBox, passwordBox.Password);

            // Cleared straight after the push, so later changes from the view model reach the box
            // again.
            setIsUpdatingPassword(passwordBox, false);
        }
    }
}

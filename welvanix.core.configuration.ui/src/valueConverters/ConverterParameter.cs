using welvanix.core.configuration.ui.types;

namespace welvanix.core.configuration.ui.valueConverters
{
    /// <summary>
    /// Parameters used by <see cref="System.Windows.Data.IValueConverter"/> implementations.
    /// </summary>
    public static class ConverterParameter
    {
        /// <summary>
        /// <para>
        /// Boolean value converters convert from type bool to another type can do so in two directions: A or B.
        /// For example, consider a boolean True/False for IsChecked property of a <see cref="System.Windows.Controls.CheckBox"/>.
        ///  You can use a converter to convert from the bool value True/False to show "Turn Off" and "Turn On" in the <see cref="System.Windows.Controls.Label"/> control.
        ///  Now when using this converter in a Binding, you can always use this assigned value
        ///  {Binding Path=IsChecked, Converter={StaticResource ConTextConverter}},
        ///  that simply is not flexible when you do not like to show the converted string with reverse direction in another Control, you can cascade another Converter with fixed direction CheckBoxReverseTextConverter.
        /// </para>
        /// <para>
        /// Another approach is to create a converter supporting both directions. This binding using a converter
        ///  {Binding Path=IsChecked, Converter={StaticResource ConTextConverter}, ConverterParameter={x:Static conv:ConverterParameter.Inverse}}
        /// </para>
        /// </summary>
        /// Ref: https://stackoverflow.com/a/36105985
        public static readonly object Inverse = new NamedObject(name: nameof(Inverse));
    }
}

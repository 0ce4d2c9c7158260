using System;
using System.Globalization;

namespace welvanix.core.configuration.ui.types
{
    /// <summary>
    /// Defines an object with a specific name in string.
    /// </summary>
    /// <remarks>
    /// This class is used to addresses issues that it is not good to use
    /// string or other primitives to disambiguate between multiple markup extension properties
    /// of the same type declared on the same markup extension class. For example:
    ///
    ///  <Foo AProperty="{MyBindingExtension None, ConverterParameter=XXX}"
    ///       BProperty="{MyBindingExtension None, ConverterParameter=YYY}" />
    ///
    /// This is ambiguous because the parser is unable to determine whether the string
    /// "XXX" refer to AProperty or BProperty. Instead, this class can be used.
    ///
    /// See: https://web.archive.org/web/20150818232743/https://blog.scottlogic.com/2009/04/22/disambiguating-markup-extensions.html
    /// </remarks>
    public sealed class NamedObject
    {
        /// <summary>
        /// Instances compare by reference, because Equals is not overridden. A static field such as
        /// ConverterParameter.Inverse is therefore matched only by itself, never by an equal
        /// string.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// Creates a named object.
        /// </summary>
        /// <param name="name">The name of the object.</param>
        public NamedObject(string name)
        {
            this.name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public override string ToString()
        {
            // The tripled braces are format escapes around {0}, so the name "Inverse" prints as
            // "{Inverse}".
            return String.Format(CultureInfo.InvariantCulture, "{{{0}}}", this.name);
        }
    }
}

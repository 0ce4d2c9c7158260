/*
 * Immutable name and value pair; both are fixed at construction.
 */
namespace welvanix.core.configuration.ui.types
{
    public class ComboBoxItem<T>
    {
        public ComboBoxItem(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public T Value { get; }
    }
}

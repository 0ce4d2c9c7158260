namespace welvanix.technologies.core.interfaces.modification
{
    using welvanix.technologies.core.data.modification;

    /// <summary>
    /// A comparer that is able to compare two <see cref="ModifyActionData"/> objects.
    /// </summary>
    public interface ITechnologyModifyActionComparer
    {
        /// <summary>
        /// The technology whose modify actions this comparer orders.
        /// </summary>
        public int TechnologyId { get; }

        /// <summary>
        /// Returns an int ordering in the manner of a comparer.
        /// </summary>
        public int Compare(ModifyActionData x, ModifyActionData y);
    }
}

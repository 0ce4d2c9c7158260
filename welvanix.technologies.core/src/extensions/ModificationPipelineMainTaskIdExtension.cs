namespace welvanix.technologies.core.extensions
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// Provides methods to work with Id of main modification automation pipeline task extension.
    /// </summary>
    public static class ModificationPipelineMainTaskIdExtension
    {
        /// <summary>
        /// Accepts only the exact form Modify-Main (n) with n a positive number without leading
        /// zeros, so 0 and 007 fail.
        /// </summary>
        private static readonly Regex TaskIdRegex = new Regex(@"^Modify-Main \([1-9][0-9]*\)$");

        /// <summary>
        /// Determines if the <code>taskId</code> is in valid format for modification main task
        /// and extracts <code>modificationId</code> on success.
        /// </summary>
        /// <param name="taskId">Passed task Id.</param>
        /// <param name="modificationId">Extracted modificationId.</param>
        /// <returns>True on success and <paramref name="modificationId"/> is populated. False otherwise.</returns>
        public static bool IsModificationMainTask(this string taskId, out int modificationId)
        {
            if (string.IsNullOrEmpty(taskId) || !TaskIdRegex.IsMatch(taskId))
            {
                modificationId = 0;
                return false;
            }

            var modificationIdStart = taskId.IndexOf('(');
            // Takes the text between the opening parenthesis and the final character, e.g.
            // Modify-Main (42) gives 42.
            var modificationIdString = taskId.Substring(modificationIdStart + 1, taskId.Length - modificationIdStart - 2);
            // A number beyond int range matches the pattern but fails here and returns false with
            // zero.
            return int.TryParse(modificationIdString, out modificationId);
        }
    }
}

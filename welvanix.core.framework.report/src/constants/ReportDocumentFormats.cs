namespace welvanix.core.framework.report.constants
{
    /// <summary>
    /// Provides report document formats.
    /// </summary>
    public static class ReportDocumentFormats
    {
        /// <summary>
        /// Represents an unknown format.
        /// </summary>
        public const int Unknown = 0;

        /// <summary>
        /// Represents a plain text format.
        /// </summary>
        public const int Text = 1;

        /// <summary>
        /// Represents a csv format.
        /// </summary>
        public const int Csv = 2;

        /// <summary>
        /// Represents a html format.
        /// </summary>
        public const int Html = 3;

        /// <summary>
        /// Represents a xml format.
        /// </summary>
        public const int Xml = 4;

        /// <summary>
        /// Represents a ms word format.
        /// </summary>
        public const int Word = 5;

        /// <summary>
        /// Represents a ms excel format.
        /// </summary>
        public const int Excel = 6;

        /// <summary>
        /// Represents a ms powerpoint format.
        /// </summary>
        public const int PowerPoint = 7;

        /// <summary>
        /// Represents a pdf format.
        /// </summary>
        public const int Pdf = 99;
    }
}

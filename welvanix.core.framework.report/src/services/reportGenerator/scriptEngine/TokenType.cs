namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    /// <summary>
    /// Provides token types.
    /// </summary>
    public enum TokenType
    {
        /// <summary>
        /// Represents an unknown token.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Represents an if token.
        /// </summary>
        If = 1,

        /// <summary>
        /// Represents an elseif token.
        /// </summary>
        ElseIf = 2,

        /// <summary>
        /// Represents an else token.
        /// </summary>
        Else = 3,

        /// <summary>
        /// Represents an endif token.
        /// </summary>
        EndIf = 4,

        /// <summary>
        /// Represents a call token.
        /// </summary>
        Call = 5,

        /// <summary>
        /// Represents a result token.
        /// </summary>
        Result = 6,

        /// <summary>
        /// Represents a set token.
        /// </summary>
        Set = 7,

        /// <summary>
        /// Represents a value token.
        /// </summary>
        Value = 8,

        /// <summary>
        /// Represents a logging token.
        /// </summary>
        Logging = 9,

        /// <summary>
        /// Represents a status token.
        /// </summary>
        Status = 10,

        /// <summary>
        /// Represents a for each token.
        /// </summary>
        ForEach = 11,

        /// <summary>
        /// Represents a while token.
        /// </summary>
        While = 12,

        /// <summary>
        /// Represents an endloop token.
        /// </summary>
        EndLoop = 13,

        /// <summary>
        /// Represents a color token.
        /// </summary>
        Color = 14,

        /// <summary>
        /// Represents an endcolor token.
        /// </summary>
        EndColor = 15,

        /// <summary>
        /// Represents a background token.
        /// </summary>
        Background = 16,

        /// <summary>
        /// Represents an endbackground token.
        /// </summary>
        EndBackground = 17,

        /// <summary>
        /// Represents a background for paragraph token.
        /// </summary>
        BackgroundParagraph = 18,

        /// <summary>
        /// Represents an endbackground for paragraph token.
        /// </summary>
        EndBackgroundParagraph = 19,

        /// <summary>
        /// Represents a background for table cell token.
        /// </summary>
        BackgroundTableCell = 20,

        /// <summary>
        /// Represents an endbackground for table cell token.
        /// </summary>
        EndBackgroundTableCell = 21,

        /// <summary>
        /// Represents a block begin token.
        /// </summary>
        Block = 22,

        /// <summary>
        /// Represents an endblock token.
        /// </summary>
        EndBlock = 23,

        /// <summary>
        /// Represents a remove token.
        /// </summary>
        Remove = 24
    }
}

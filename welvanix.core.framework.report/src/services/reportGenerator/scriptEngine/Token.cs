/*
 * Holds a scanned token's type and text, plus the keyword strings that template directives are
 * written with.
 */
namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine {

    internal sealed class Token
    {
        public TokenType Type { get; set; }
        public string Text { get; set; }
        public const string FirstTokenCharacter = "{";
        public const string Start = "{#";
        /// <summary>
        /// Keywords that take an argument, such as ForEach, If or Set, include a trailing space;
        /// closing and bare keywords such as EndIf, Else, Block and Remove do not.
        /// </summary>
        public const string ForEach = "loop ";
        public const string EndForEach = "endloop";
        public const string While = "while ";
        public const string EndWhile = "endwhile";
        public const string If = "if ";
        public const string ElseIf = "elif ";
        public const string Else = "else";
        public const string EndIf = "endif";
        public const string Call = "call ";
        public const string Result = "result ";
        public const string Set = "set ";
        public const string Value = "val ";
        public const string Logging = "log ";
        public const string Status = "status ";
        public const string Color = "color ";
        public const string EndColor = "endcolor";
        public const string BackgroundTableCell = "background-table-cell ";
        public const string EndBackgroundTableCell = "endbackground-table-cell";
        public const string BackgroundParagraph = "background-paragraph ";
        public const string EndBackgroundParagraph = "endbackground-paragraph";
        public const string Background = "background ";
        /// <summary>
        /// EndBackground is a prefix of EndBackgroundTableCell and EndBackgroundParagraph, so
        /// prefix matching must test the longer forms first.
        /// </summary>
        public const string EndBackground = "endbackground";
        public const string Block = "block";
        public const string EndBlock = "endblock";
        public const string Remove = "remove";
        public const string End = "}";

        public override string ToString()
        {
            // Produces the enum name of Type, a colon and a space, then Text.
            return this.Type.ToString() + ": " + this.Text;
        }
    }
}

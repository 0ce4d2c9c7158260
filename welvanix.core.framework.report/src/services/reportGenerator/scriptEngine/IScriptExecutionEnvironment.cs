using System.Text;

using welvanix.core.framework.constants.logging;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.expressions.engine;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    /// <summary>
    /// Provides an interface for script execution environments.
    /// </summary>
    internal interface IScriptExecutionEnvironment
    {
        /// <summary>
        /// Gets the error token index.
        /// </summary>
        int ErrorTokenIndex { get; }

        /// <summary>
        /// Gets an expression by its text.
        /// </summary>
        /// <param name="expressionText">Expression text.</param>
        /// <returns>Expression.</returns>
        Expression GetExpression(string expressionText);

        /// <summary>
        /// Gets a configuration value.
        /// </summary>
        /// <param name="valuePath">Value path.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <typeparam name="T">Value type.</typeparam>
        /// <returns>Value.</returns>
        T GetConfigurationValue<T>(string valuePath, T defaultValue);

        /// <summary>
        /// Sets the text color.
        /// </summary>
        /// <param name="documentText">Original document text.</param>
        /// <param name="textRgbColor">RGB color value.</param>
        /// <returns>Changed document text.</returns>
        string SetTextColor(string documentText, int textRgbColor);

        /// <summary>
        /// Sets the background color.
        /// </summary>
        /// <param name="result">Result.</param>
        /// <param name="resultStartPosition">Result start position.</param>
        /// <param name="backgroundRgbColor">RGB color value.</param>
        /// <param name="scope">Scope.</param>
        void SetBackgroundColor(StringBuilder result, int resultStartPosition, int backgroundRgbColor, BackgroundScope scope);

        /// <summary>
        /// Gets a script procedure by its name.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <returns>Script procedure.</returns>
        ScriptProcedureData GetScriptProcedure(string name);

        /// <summary>
        /// Adds globals for the expression evaluation.
        /// </summary>
        /// <param name="environment">Expression evaluation environment.</param>
        /// <returns>Changed expression evaluation environment.</returns>
        ExpressionEvaluationEnvironment AddGlobals(ExpressionEvaluationEnvironment environment);

        /// <summary>
        /// Adds a procedure result.
        /// </summary>
        void AddProcedureResult();

        /// <summary>
        /// Sets the procedure result.
        /// </summary>
        /// <param name="result">Result</param>
        void SetProcedureResult(object result);

        /// <summary>
        /// Gets the procedure result.
        /// </summary>
        /// <returns>Result.</returns>
        object GetProcedureResult();

        /// <summary>
        /// Removes a procedure result.
        /// </summary>
        void RemoveProcedureResult();

        /// <summary>
        /// Cleans up the next result part.
        /// </summary>
        /// <param name="resultPart">Result part.</param>
        /// <returns>Cleaned up result part.</returns>
        string CleanupNextResultPart(string resultPart);

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="logLevel">Log level.</param>
        /// <param name="source">Source.</param>
        /// <param name="message">Message.</param>
        void LogMessage(LogLevel logLevel, string source, string message);

        /// <summary>
        /// Sets a status.
        /// </summary>
        /// <param name="status">Status.</param>
        void SetStatus(LanguageStringData status);

        /// <summary>
        /// Sets the error token index.
        /// </summary>
        /// <param name="tokenIndex">Token index.</param>
        void SetErrorTokenIndex(int tokenIndex);
    }
}

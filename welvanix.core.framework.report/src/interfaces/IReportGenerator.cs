using System;
using System.Collections.Generic;
using System.IO;

using welvanix.core.framework.report.data;

using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.report.interfaces
{
    /// <summary>
    /// Provides an interface for report generators.
    /// </summary>
    public interface IReportGenerator
    {
        /// <summary>
        /// Generates a report.
        /// </summary>
        /// <param name="documentName">Document name.</param>
        /// <param name="templateStream">Template stream.</param>
        /// <param name="reportStream">Report stream.</param>
        /// <param name="replacements">Replacements.</param>
        /// <param name="procedureLibraryFileStreams">Procedure library file streams.</param>
        /// <param name="variables">Variables.</param>
        /// <param name="functions">Functions.</param>
        /// <param name="builtinVariables">Built-in variables.</param>
        /// <param name="builtinFunctions">Built-in functions.</param>
        void GenerateReport(String documentName, Stream templateStream, Stream reportStream, Dictionary<string, string> replacements, Stream[] procedureLibraryFileStreams, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions);
    }

    /// <summary>
    /// Provides an interface for report generator managers.
    /// </summary>
    public interface IReportGeneratorManager : IFeature
    {
        /// <summary>
        /// Gets the report document format.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns>Report document format.</returns>
        int GetReportDocumentFormat(String fileName);

        /// <summary>
        /// Creates a report generator.
        /// </summary>
        /// <param name="reportDocumentFormat">Report document format.</param>
        /// <param name="setStatus">Statu callback.</param>
        /// <returns>Report generator.</returns>
        IReportGenerator CreateReportGenerator(int reportDocumentFormat, Action<LanguageStringData> setStatus);
    }
}

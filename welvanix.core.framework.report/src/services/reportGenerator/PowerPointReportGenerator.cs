/*
 * Generates PowerPoint reports through the Office package handling and adds a single step. Before
 * the base XML processing, each XML part has its brace tokens merged by CombineTextNodes. A token
 * spread over several text runs in one paragraph therefore reaches the base processing as a single
 * t element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.report.data;
using welvanix.core.framework.services;

namespace welvanix.core.framework.report.services.reportGenerator;

internal sealed class PowerPointReportGenerator: OfficeReportGenerator
{
    public PowerPointReportGenerator(ServiceManager serviceManager, Func<object, object> clone, ILogger logger, Action<LanguageStringData> setStatus, IConfigurationHandler globalConfigurationHandler, IConfigurationHandler reportConfigurationHandler): base(serviceManager, clone, logger, setStatus, globalConfigurationHandler, reportConfigurationHandler)
    {
    }

    protected override XmlDocument ProcessDocument(string documentName, XmlDocument document, Dictionary<string, ScriptProcedureData> scriptProcedures, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions, out bool isDocumentUnchanged)
    {
        // The merge works on the document after replacements, because the base calls
        // ProcessDocument on the result of ProcessReplacements.
        return base.ProcessDocument(documentName, CombineTextNodes(document), scriptProcedures, variables, functions, builtinVariables, builtinFunctions, out isDocumentUnchanged);
    }
}

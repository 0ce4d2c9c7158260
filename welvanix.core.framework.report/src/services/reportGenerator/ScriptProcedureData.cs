/*
 * Holds a named script procedure with its parameter names, its document text and an
 * IDocumentScript instance.
 */
using welvanix.core.framework.report.services.reportGenerator.scriptEngine;

namespace welvanix.core.framework.report.services.reportGenerator;

internal sealed class ScriptProcedureData
{
    public string Name { get; set; }
    public string[] Parameters { get; set; }
    public string DocumentText { get; set; }
    public IDocumentScript DocumentScript { get; set; }
}

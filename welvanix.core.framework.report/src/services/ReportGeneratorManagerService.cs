/*
 * Maps report file names to numeric document formats and builds the generator for a format. A
 * caller first passes a file name to GetReportDocumentFormat, then hands the returned number to
 * CreateReportGenerator together with a status callback. The clone, logger and application
 * configuration are injected at activation. Every generator receives the same configuration object
 * as both its global and its report configuration handler.
 */
using System;
using System.IO;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.report.interfaces;
using welvanix.core.framework.report.services.reportGenerator;
using welvanix.core.framework.services;
using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.report.services;

public sealed class ReportGeneratorManagerService: Service, IReportGeneratorManager
{
    [InjectedService(RunLevel.Activate)]
    private IClone clone;
    [InjectedService(RunLevel.Activate)]
    private ILogger logger;
    [InjectedService(RunLevel.Activate)]
    private IApplicationConfiguration applicationConfiguration;

    /// <summary>
    /// Matches on the lower-cased extension, so "Report.HTML" gives ".html" and returns 3. A name
    /// without an extension falls to the default 0, and so does a null name, because GetExtension
    /// then yields null.
    /// </summary>
    public int GetReportDocumentFormat(string fileName)
    {
        switch (Path.GetExtension(fileName)?.ToLower())
        {
            case ".txt":
            case ".log":
            case ".text":
                return 1;
            case ".csv":
                return 2;
            case ".htm":
            case ".html":
                return 3;
            case ".xml":
                return 4;
            case ".docx":
                return 5;
            case ".xlsx":
                return 6;
            case ".pptx":
                return 7;
            case ".pdf":
                return 99;
            default:
                return 0;
        }
    }

    public IReportGenerator CreateReportGenerator(int reportDocumentFormat, Action<LanguageStringData> setStatus)
    {
        // Formats 0 to 3 all use the text generator, and 4 to 7 each have their own generator. Any
        // other number throws ArgumentOutOfRangeException.
        switch (reportDocumentFormat)
        {
            case 0:
            case 1:
            case 2:
            case 3:
                // cloneParameter is passed as a Func<object, object>, so generators copy
                // parameters through this service's injected clone.
                return new TextReportGenerator(ServiceManager, cloneParameter, logger, setStatus, applicationConfiguration, applicationConfiguration);
            case 4:
                return new XmlReportGenerator(ServiceManager, cloneParameter, logger, setStatus, applicationConfiguration, applicationConfiguration);
            case 5:
                return new WordReportGenerator(ServiceManager, cloneParameter, logger, setStatus, applicationConfiguration, applicationConfiguration);
            case 6:
                return new ExcelReportGenerator(ServiceManager, cloneParameter, logger, setStatus, applicationConfiguration, applicationConfiguration);
            case 7:
                return new PowerPointReportGenerator(ServiceManager, cloneParameter, logger, setStatus, applicationConfiguration, applicationConfiguration);
            default:
                throw new ArgumentOutOfRangeException(nameof(reportDocumentFormat), reportDocumentFormat, null);
        }
    }

    /// <summary>
    /// Boxed value types are returned as they are. Every other object, null included, goes to
    /// clone.CloneObject.
    /// </summary>
    private object cloneParameter(object parameter)
    {
        return parameter is ValueType ? parameter : clone.CloneObject(parameter);
    }
}

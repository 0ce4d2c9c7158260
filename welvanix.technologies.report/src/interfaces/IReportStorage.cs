/*
 * Defines, as a feature, the storage contract through which reports are written, then fetched as
 * string-keyed byte arrays or report information, and deleted, with single reports read or deleted
 * by Guid.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.data.query;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.report.data;

namespace welvanix.technologies.report.interfaces
{
    public interface IReportStorage : IFeature
    {
        void WriteReport(ReportData report);

        Dictionary<string, byte[]> ReadReportFiles(Guid reportId);

        bool QueryReportInformation(StorageQueryData storageQuery, Guid queryId);

        ReportInformationData[] GetAllReportInformationData();

        void DeleteReport(Guid reportId);
    }
}

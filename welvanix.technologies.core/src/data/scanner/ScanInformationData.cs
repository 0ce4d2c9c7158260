/*
 * Summarizes one scan: mode, result, user, start time and duration, plus its relative entry points
 * and claims.
 */
using System;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class ScanInformationData
    {
        public int ScanId { get; set; }
        public int Mode { get; set; }
        public int Result { get; set; }
        public int UserId { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan Duration { get; set; }
        public RelativeSystemEntryPointData[] RelativeSystemEntryPoints { get; set; }
        public ScanClaimData[] ScanClaims { get; set; }
    }
}

/*
 * Plain data holders for a job: its progress, its event list, its log with a part list, and fixed
 * string ids for certain events; they hold no logic and are filled and read by other code.
 */
using System;
using System.Collections.Generic;

namespace ZalreNix.Contracts
{
    public sealed class JobInfo
    {
        public string JobName;
        public string BrirariaId;
        /// <summary>
        /// Nullable fields stay null when a value is absent, so a missing value is not mistaken for
        /// zero.
        /// </summary>
        public int? TotalLayersCount;
        public int? CurrentLayer;
        public float? LayerThickness;
        public float? DegreeOfCompletion;
        public string MaterialName;
        public DateTime? JobStartTime;
        public TimeSpan? RemainingTime;
        public List<JobEvent> Events;
    }

    /// <summary>
    /// Carries the progress and event fields of JobInfo without the job's name, id or material.
    /// </summary>
    public sealed class JobCompletionState
    {
        public float? DegreeOfCompletion;
        public int? CurrentLayer;
        public List<JobEvent> Events;
    }

    public class JobEventIds
    {
        public static string Interrupt = "10-30033";
        public static string Continue = "10-30034";
        public static string ButtonInt = "10-30053"; // user interaction, e.g. clicking the "Continue" button
    }

    public sealed class JobEvent
    {
        public DateTime? TimeStamp;
        public string ZHeight;
        public string UniqueId;
        public string Severity;
        public string EventText;
    }

    public sealed class JobLog
    {
        public string Version;
        public JobInfo JobInfo;
        public List<PartInfo> Parts;
    }

    public sealed class PartInfo
    {
        public string Id;
        public string Name;
        public string ExposureType;
    }
}

/*
 * Collects timing and memory statistics for named activities. RecordActivityStart and
 * RecordActivityEnd are paired by id; each end works out the run's duration from the last start
 * and reads the process's memory use. A run that breaches the RAM or time threshold is counted
 * under a separate suffixed entry instead of its own, and a debug line lists the activities still
 * running. Every change to the entry list happens on a short-lived thread under one lock, and
 * OutputActivities turns the list into a sorted text report that can also be appended to a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace LordeVan.XStream.Library.Logging
{
    public sealed class ActivityLogger
    {
        /// <summary>
        /// Suffixes appended to an activity id to name the separate entries for unhealthy runs; for
        /// example, id Load becomes Load_UnhealthyRAM or Load_UnhealthyExecution.
        /// </summary>
        public const string _keywordUnhealthy_RAM = "_UnhealthyRAM";
        public const string _keywordUnhealthy_Execution = "_UnhealthyExecution";
        private DateTime _loggingStartedAt { get; set; }
        private List<ActivityLoggerEntry> _activityEntries { get; set; }
        private string _identity { get; set; }
        /// <summary>
        /// Thresholds compared with memory in MB and duration in ms; a value of zero or less turns
        /// the matching check off.
        /// </summary>
        private int _ramUnhealthyThreshold { get; set; }
        private int _executionTimeUnhealthyThreshold { get; set; }
        private log4net.ILog _logger { get; set; }

        /// <summary>
        /// Guards _activityEntries and the entries inside it; every recording thread and each
        /// report takes it.
        /// </summary>
        private Object _activityListLockObj = new Object();

        /// <summary>
        /// The logger may be null; every use goes through ?., so a null logger just silences the
        /// error and debug lines.
        /// </summary>
        public ActivityLogger(string identity, log4net.ILog logger, int ramUnhealthyThreshold, int executionTimeUnhealthyThreshold)
        {
            _identity = identity;
            _logger = logger;
            _activityEntries = new List<ActivityLoggerEntry>();
            _loggingStartedAt = DateTime.Now;

            _ramUnhealthyThreshold = ramUnhealthyThreshold;
            _executionTimeUnhealthyThreshold = executionTimeUnhealthyThreshold;
        }

        public void RecordActivityStart(string activityId)
        {
            // Each call records on its own new thread and returns at once. Start and end for the
            // same id can therefore be applied out of order, and an end that runs first only logs
            // an error. The time is taken at the call, not when the thread runs.
            DateTime startTime = DateTime.Now;
            var t = new System.Threading.Thread(() =>
            {
                lock (_activityListLockObj)
                {
                    try
                    {
                        // Ids are matched by a linear search with ordinal string equality, so ids
                        // that differ only in case get separate entries.
                        var activity = _activityEntries.FirstOrDefault(x => x.ActivityId.Equals(activityId));
                        if (activity == null)
                        {
                            // A first start creates the entry with one start. A repeated start
                            // overwrites LastStartTime, so overlapping runs of the same id are
                            // timed from the latest start: starts at 0 ms and 100 ms with an end
                            // at 150 ms give a duration of 50.
                            activity = new ActivityLoggerEntry(activityId) { LastStartTime = startTime, TimesStarted = 1 };
                            _activityEntries.Add(activity);
                        }
                        else
                        {                            
                            activity.LastStartTime = startTime;
                            activity.TimesStarted++;
                        }
                    }
                    finally
                    {
                    }
                }
            });
            t.Start();
        }

        public void RecordActivityEnd(string activityId)
        {
            DateTime endTime = DateTime.Now;
            var t = new System.Threading.Thread(() =>
            {
                lock (_activityListLockObj)
                {
                    try
                    {
                        var activity = _activityEntries.FirstOrDefault(x => x.ActivityId.Equals(activityId));
                        if (activity != null)
                        {                            
                            // The duration is in milliseconds and is truncated to an int.
                            int duration = (int)endTime.Subtract(activity.LastStartTime).TotalMilliseconds;
                            int memoryUsage = DiagnosticUtility.GetTrueMemoryForProcess(System.Diagnostics.Process.GetCurrentProcess());

                            #region UnhealthyStatus

                            var isHealthy = true;

                            // Both checks can fire for the same run, and then the run is counted
                            // in both suffixed entries.
                            if (_ramUnhealthyThreshold > 0 && memoryUsage > _ramUnhealthyThreshold)
                            {
                                isHealthy = false;
                                var unhealthyActivity = _activityEntries.FirstOrDefault(x => x.ActivityId.Equals(activityId + _keywordUnhealthy_RAM));
                                if (unhealthyActivity == null)
                                {
                                    // A new suffixed entry is seeded with this run's duration and
                                    // memory as its shortest, longest and average, with one start
                                    // and one completion; its LastStartTime is just the time of
                                    // creation.
                                    unhealthyActivity = new ActivityLoggerEntry(activityId + _keywordUnhealthy_RAM) { LastStartTime = DateTime.Now, TimesStarted = 1, TimesCompleted = 1, AverageDuration = duration, ShortestDuration = duration, LongestDuration = duration, AverageWorkingMemoryUponCompletion = memoryUsage, LargestWorkingMemoryUponCompletion = memoryUsage, SmallestWorkingMemoryUponCompletion = memoryUsage };
                                    _activityEntries.Add(unhealthyActivity);
                                }
                                else
                                {
                                    // Both counts are raised before the Update calls, because
                                    // those calls divide by TimesCompleted, which must already
                                    // include this run.
                                    unhealthyActivity.TimesStarted++;
                                    unhealthyActivity.TimesCompleted++;
                                    unhealthyActivity.UpdateMemoryData(memoryUsage);
                                    unhealthyActivity.UpdateDurationData(duration);
                                }
                            }

                            if (_executionTimeUnhealthyThreshold > 0 && duration > _executionTimeUnhealthyThreshold)
                            {
                                isHealthy = false;
                                var unhealthyActivity = _activityEntries.FirstOrDefault(x => x.ActivityId.Equals(activityId + _keywordUnhealthy_Execution));
                                if (unhealthyActivity == null)
                                {
                                    unhealthyActivity = new ActivityLoggerEntry(activityId + _keywordUnhealthy_Execution) { LastStartTime = DateTime.Now, TimesStarted = 1, TimesCompleted = 1, AverageDuration = duration, ShortestDuration = duration, LongestDuration = duration, AverageWorkingMemoryUponCompletion = memoryUsage, LargestWorkingMemoryUponCompletion = memoryUsage, SmallestWorkingMemoryUponCompletion = memoryUsage };
                                    _activityEntries.Add(unhealthyActivity);
                                }
                                else
                                {
                                    unhealthyActivity.TimesStarted++;
                                    unhealthyActivity.TimesCompleted++;
                                    unhealthyActivity.UpdateMemoryData(memoryUsage);
                                    unhealthyActivity.UpdateDurationData(duration);
                                }
                            }

                            #endregion

                            // Only a healthy run adds to the activity's own completion count and
                            // statistics.
                            if (isHealthy)
                            {
                                activity.TimesCompleted++;
                                activity.UpdateMemoryData(memoryUsage);
                                activity.UpdateDurationData(duration);
                            }
                            else //Handle an unhealthy completion
                            {
                                //Remove the activity from the active list since it isn't healthy
                                activity.TimesStarted--;
                                // The start counted for this run has already been taken back. An
                                // id whose every run so far ended unhealthy is removed, which
                                // leaves only its suffixed entries in the report.
                                if (activity.TimesStarted <= 0)
                                {
                                    _activityEntries.Remove(activity);
                                }
                                
                                // This call runs while the lock is held, so its walk over the list
                                // cannot overlap a change to the list.
                                ReportUnhealthyStatus(activityId, memoryUsage, duration);                                
                            }
                        }
                        else
                        {
                            _logger?.Error($"RecordActivityEnd was called for {activityId} but it had no entry in the starting record");
                        }
                    }
                    finally
                    {
                    }
                    
                }
                
            });
            t.Start();
        }

        public string OutputActivities()
        {
            // This emptiness check runs before the lock is taken, so it reads Count rather than
            // enumerating a list that a recording thread may be adding to.
            if (_activityEntries != null && _activityEntries.Count > 0)
            {
                lock (_activityListLockObj)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine($"Logging started @{_loggingStartedAt}");
                        // Entries are sorted by id, so each suffixed entry appears right after its
                        // base id. The start and end times frame the block.
                        _activityEntries.OrderBy(x => x.ActivityId).ToList().ForEach(x => { sb.AppendLine($"{x.ToString()}"); });
                        sb.AppendLine($"Logging ended @{DateTime.Now}");
                        return sb.ToString();
                    }
                    finally
                    {
                    }
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The report is appended to the file, so repeated calls add one block after another.
        /// </summary>
        public void OutputActivities(string fileName)
        {
            File.AppendAllText(fileName, OutputActivities());
        }

        /// <summary>
        /// Builds one debug line with this run's memory and time, followed by the comma-joined ids
        /// of entries that were started more often than completed. Suffixed entries always have
        /// equal counts, so they are never listed.
        /// </summary>
        private void ReportUnhealthyStatus(string activityId, int memoryUsage, int executionTime)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var activity in _activityEntries)
            {
                if (activity.TimesCompleted < activity.TimesStarted)
                {
                    sb.Append(activity.ActivityId + ",");
                }
            }

            _logger?.Debug($"After execution of {activityId}, an unhealthy status ({memoryUsage}MB/{executionTime}ms) was detected.  Running Tasks: {sb.ToString().TrimEnd(',')}");            
        }

    }

    /// <summary>
    /// Holds the counters and running statistics for one id; durations are in ms and memory in MB,
    /// as supplied by ActivityLogger. This class does no locking of its own, and ActivityLogger
    /// changes entries only while holding its lock.
    /// </summary>
    public sealed class ActivityLoggerEntry
    {
        public DateTime LastStartTime { get; set; }
        public string ActivityId { get; set; }
        public int TimesStarted { get; set; }
        public int TimesCompleted { get; set; }
        public int AverageDuration { get; set; }
        public int ShortestDuration { get; set; }
        public int LongestDuration { get; set; }
        //In Megabytes
        public int LargestWorkingMemoryUponCompletion { get; set; }
        public int AverageWorkingMemoryUponCompletion { get; set; }
        public int SmallestWorkingMemoryUponCompletion { get; set; }

        public ActivityLoggerEntry(string activityId)
        {
            ActivityId = activityId;
            LastStartTime = DateTime.MinValue;
            TimesStarted = 0;
            TimesCompleted = 0;
            ShortestDuration = 0;
            LongestDuration = 0;
            AverageDuration = 0;
            LargestWorkingMemoryUponCompletion = 0;
            AverageWorkingMemoryUponCompletion = 0;
            SmallestWorkingMemoryUponCompletion = 0;
        }

        public override string ToString()
        {
            return $"{ActivityId} completed {TimesCompleted}/{TimesStarted} times.  Run-time info... Shortest - {ShortestDuration}, Longest - {LongestDuration}, Average - {AverageDuration}.  Memory @ completion... Smallest {SmallestWorkingMemoryUponCompletion}MB, Largest {LargestWorkingMemoryUponCompletion}MB, Avg {AverageWorkingMemoryUponCompletion}MB";
        }

        /// <summary>
        /// The caller must raise TimesCompleted first, because that count is the divisor in the
        /// average.
        /// </summary>
        public void UpdateMemoryData(int memoryUsage)
        {
            if (memoryUsage > LargestWorkingMemoryUponCompletion)
            {
                LargestWorkingMemoryUponCompletion = memoryUsage;
            }
            // With only one completion, the value is taken as it is, since the initial 0 would
            // otherwise always remain the minimum.
            if (TimesCompleted <= 1 || memoryUsage < SmallestWorkingMemoryUponCompletion)
            {
                SmallestWorkingMemoryUponCompletion = memoryUsage;
            }
            // Integer running average: an average of 100 over two completions plus 130 as the
            // third gives (100*2+130)/3 = 110. The division truncates, so (10*1+15)/2 gives 12.
            AverageWorkingMemoryUponCompletion = (AverageWorkingMemoryUponCompletion * (TimesCompleted - 1) + memoryUsage) / TimesCompleted;
        }

        /// <summary>
        /// Works like UpdateMemoryData on durations: the longest starts at 0, the shortest is taken
        /// as it is on the first completion, and the average is an integer running mean that needs
        /// TimesCompleted of at least 1.
        /// </summary>
        public void UpdateDurationData(int duration)
        {
            if (duration > LongestDuration)
            {
                LongestDuration = duration;
            }
            if (TimesCompleted <= 1 || duration < ShortestDuration)
            {
                ShortestDuration = duration;
            }
            AverageDuration = (AverageDuration * (TimesCompleted - 1) + duration) / TimesCompleted;
        }
    }
}

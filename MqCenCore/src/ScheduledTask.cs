using MqUtilsNET;

using System;

namespace MqCenCore
{
    /// <summary>
    /// The schedule kept in a configuration record: a task is due when it is enabled and its
    /// interval has passed since the last run, or when a run was asked for.
    /// </summary>
    public class ScheduledTask
    {
        public delegate bool ExecuteTask(MqCensusSessionCore session);

        private readonly VNProject _configProject;

        public ScheduledTask(VNProject configProject, ConfigurationItem.RecordIDs recordID)
        {
            _configProject = configProject;
            DtsRecord = configProject.Records.GetRecord((int)recordID);
            Enabled = DtsRecord?.GetFieldValueL(ConfigurationItem.DtsFields.Enabled) == (int)YesNo.Values.Yes ? YesNo.Values.Yes : YesNo.Values.No;
        }

        /// <summary>
        /// Null when the configuration record does not exist; the task is then never due.
        /// </summary>
        public DtsRecord DtsRecord { get; }

        public YesNo.Values Enabled { get; private set; }

        public int IntervalInMinutes => DtsRecord?.GetFieldValueL(ConfigurationItem.DtsFields.Interval) ?? 0;

        /// <summary>
        /// DateTime.MinValue when the task has not run yet.
        /// </summary>
        public DateTime LastRun => DtsRecord?.GetFieldValueD(ConfigurationItem.DtsFields.Last_Run) ?? DateTime.MinValue;

        public bool RunNow => DtsRecord?.GetFieldValueL(ConfigurationItem.DtsFields.Run_Now) == 1;

        /// <summary>
        /// A task with an interval is enabled, one without is not.
        /// </summary>
        public void SetEnabledFromInterval()
        {
            Enabled = IntervalInMinutes > 0 ? YesNo.Values.Yes : YesNo.Values.No;
        }

        public bool IsTimeToRun()
        {
            if (DtsRecord == null) return false;
            if (RunNow) return true;
            return Enabled == YesNo.Values.Yes && (LastRun == DateTime.MinValue || DateTime.Now >= LastRun.AddMinutes(IntervalInMinutes));
        }

        /// <summary>
        /// Records this moment as the last run and clears a request to run now.
        /// </summary>
        public void FinishRun()
        {
            if (DtsRecord == null) return;
            FieldValueCollection values = new FieldValueCollection(_configProject);
            values.Add(ConfigurationItem.DtsFields.Last_Run, DateTime.Now);
            values.Add(ConfigurationItem.DtsFields.Run_Now, 0);
            DtsRecord.Update(values);
        }

        /// <summary>
        /// When the task is due, runs it with the project's session and, if it reports success,
        /// finishes the run.
        /// </summary>
        public void ExecuteIfTimeToRun(ExecuteTask task)
        {
            if (IsTimeToRun() && task(_configProject.Session)) FinishRun();
        }
    }
}

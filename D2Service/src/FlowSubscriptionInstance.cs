/*
 * Keeps one subscription's scheduled maintenance events running on a one-minute cycle. The
 * constructor loads preferences through FlowConnect, marks the subscription RUNNING only when at
 * least one preference came back, builds the event list from the subscription options, and arms a
 * one-shot timer. Each timer pass retries the connection while not RUNNING, otherwise re-reads
 * preferences once they are over ten minutes old, then runs every event that is idle and due, and
 * re-arms the timer. RunNow starts an extra pass on the thread pool, and a shared lock stops two
 * passes from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLSoft;
using RMUtility;
using ReaderUtils;

namespace D2_Service
{
   /// <summary>
   /// Exception type with the usual message and inner-exception constructors.
   /// </summary>
   internal class DatabaseConnectionException : Exception
    {
        public DatabaseConnectionException() { }
        public DatabaseConnectionException(string message) : base(message) { }
        public DatabaseConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }
    /// <summary>
    /// Exception type with the usual message and inner-exception constructors.
    /// </summary>
    internal class PreferencesException : Exception
    {
        public PreferencesException() { }
        public PreferencesException(string message) : base(message) { }
        public PreferencesException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class FlowSubscriptionInstance : D2Subscription, IDisposable
    {
        /// <summary>
        /// Starting at MinValue means the first pass that finds the subscription RUNNING treats
        /// preferences as stale, unless a successful load already set this field.
        /// </summary>
        private DateTime lastRefreshTime = DateTime.MinValue;

        

        /// <summary>
        /// Runs one-shot with AutoReset off; each pass re-arms it in its finally block, so the next
        /// pass starts a minute after the previous one ends, not a minute after it began.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        private readonly object passLock = new object();
        /// <summary>
        /// Filled by InitEvents and walked by every pass; events are only ever added here.
        /// </summary>
        private List<D2ScheduledEvent> scheduledEvents = new List<D2ScheduledEvent>();

        public FlowSubscriptionInstance(string flowUrl, string dbUser, string dbPassword, string dbParameters) : base(flowUrl, dbUser, dbPassword, dbParameters)
        {
            try
            {
                InitFlowConnection();

                // The first Start here uses the timer's default interval, so the first pass
                // follows shortly after construction; Start then sets the one-minute interval for
                // later passes.
                if (timer != null)
                {
                    timer.AutoReset = false;
                    timer.Elapsed += timer_Elapsed;
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so the object is still built, possibly without a
                // running timer.
                ErrorLog.Log("FlowSubscriptionInstance", ex);
            }
        }
        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~FlowSubscriptionInstance()
        {
            Dispose(false);
        }

        /// <summary>
        /// The finalizer path releases nothing, because the timer is a managed object that may
        /// already have been finalized by then.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
                timer?.Dispose();
            }
        }
        #endregion

        private void Start()
        {
            try
            {
                if (timer != null)
                {
                    // Reset on every re-arm so that all passes after the first are one minute
                    // apart.
                    timer.Interval = 1000 * 60;
                    timer?.Start();
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log("FlowSubscriptionInstance:Start", ex);
            }
        }

        private void Stop()
        {
            try
            {
                timer?.Stop();
            }
            catch (Exception ex)
            {
                ErrorLog.Log("FlowSubscriptionInstance:Stop", ex);
            }
        }

        /// <summary>
        /// Forces an immediate pass: it refreshes preferences, clears each event's LastRunTime, and
        /// then runs the pass off the calling thread, so the caller does not wait for the events.
        /// </summary>
        public void RunNow()
        {
            ErrorLog.Log(ErrorLogType.LOG_INFORMATION, "RunNow - Called");
            try
            {
                UpdateFlowPreferences();
                scheduledEvents.ForEach(x =>
                {
                    // This runs outside passLock, so it can overlap a timer pass that is already
                    // walking the same events.
                    x.LastRunTime = null;
                });
                Task.Run(() =>
                {
                    // The handler ignores its arguments, so nulls are fine here. If a timer pass
                    // holds the lock, this pass waits for it to finish.
                    timer_Elapsed(null, null);
                });
            }
            catch (Exception ex)
            {
                ErrorLog.Log(FlowUrl, ex);
                // Re-arms the timer in case the failure happened after a pass had already stopped
                // it.
                Start();
            }
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // One pass at a time: a RunNow pass waits for a timer pass (and the other way round).
            Monitor.Enter(passLock);
            try
            {
                // Stops the timer so it cannot fire again during a long pass; the finally block
                // restarts it.
                Stop();

                // Check connection information every minute
                if (this.Status != SubscriptionStatus.RUNNING)
                {
                    // Status is only set by InitFlowConnection, so a pending subscription retries
                    // the full connection and event setup each minute until preferences arrive.
                    InitFlowConnection();
                }
                else
                {
                    // Compares the last successful load with the current time: a load 11 minutes
                    // ago falls before now minus 10 minutes, so a refresh runs; a load 9 minutes
                    // ago does not.
                    if (lastRefreshTime < DateTime.Now.AddMinutes(-10))
                    {
                        UpdateFlowPreferences();
                    }
                }
                ErrorLog.Log(ErrorLogType.LOG_INFORMATION, $"'{ scheduledEvents.Count }' Events Available to Run ...");
                foreach (var pobjEvent in scheduledEvents)
                {
                    var methodName = pobjEvent.UtilityName;
                    try
                    {
                        // Skips an event that is still busy or not yet due. The inner catch lets
                        // the Completed message and the remaining events go ahead after one event
                        // throws.
                        if (!pobjEvent.IsRunning && pobjEvent.NextRunTime <= DateTime.Now)
                        {
                            ErrorLog.Log(ErrorLogType.LOG_INFORMATION, $"{methodName}:RunEvent - Started");
                            try
                            {
                                pobjEvent.RunEvent();
                            }
                            catch (Exception exRun)
                            {
                                ErrorLog.Log($"{methodName}:RunEvent", exRun);
                            }
                            ErrorLog.Log(ErrorLogType.LOG_INFORMATION, $"{methodName}:RunEvent - Completed");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside RunEvent, such as reading the event's state, so
                        // one bad event does not end the loop.
                        ErrorLog.Log(methodName, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(FlowUrl, ex);
            }
            finally
            {
                // The timer is re-armed before the lock is released, so a pass that was waiting on
                // the lock can stop the timer again when it starts.
                Start();
                Monitor.Exit(passLock);
            }
        }

       

        /// <summary>
        /// Replaces Preferences and the refresh time only when the new list is not empty, so an
        /// empty result keeps the old preferences and the next pass tries again.
        /// </summary>
        private void UpdateFlowPreferences()
        {
            try
            {
                List<FlowPreferenceItem> prefs = null;

                FlowConnect flow = new FlowConnect(FlowUrl);
                if (flow != null)
                {
                    prefs = flow.GetPreferences().ToList();
                    // GetPreferences reports its own failure through this property rather than by
                    // throwing, so it is checked and logged here.
                    Exception e = flow.GetPreferencesException;
                    if (e != null)
                        ErrorLog.Log("FlowConnect::GetPreferences", e);
                }

                if (prefs.Count > 0)
                {
                    Preferences = prefs;
                    lastRefreshTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log("FlowSubscriptionInstance:UpdateFlowPreferences", ex);
            }
        }

        private void InitFlowConnection()
        {
            try
            {
                FlowConnect flow = new FlowConnect(FlowUrl);
                if (flow != null)
                {
                    // Unlike UpdateFlowPreferences, this replaces Preferences even when the list
                    // is empty, and an empty list leaves Status as CONNECTION_PENDING.
                    Preferences = flow.GetPreferences().ToList();
                    Exception e = flow.GetPreferencesException;
                    if (e != null)
                        ErrorLog.Log("FlowConnect::GetPreferences", e);
                }
                Status = Preferences.Count > 0 ? SubscriptionStatus.RUNNING : SubscriptionStatus.CONNECTION_PENDING;

                // Runs before the refresh time is set, and only adds events when Status is
                // RUNNING.
                InitEvents();
                if (Status == SubscriptionStatus.RUNNING)
                {
                    lastRefreshTime = DateTime.Now;
                }

            }
            catch (Exception ex)
            {
                ErrorLog.Log("FlowSubscriptionInstance:InitFlowConnection", ex);
            }
        }

        /// <summary>
        /// Maps each subscription option to a scheduled event. Options with no case here, and
        /// schedule options for products other than the two checked, add nothing.
        /// </summary>
        private void InitEvents()
        {
            try
            {
                if (Status == SubscriptionStatus.RUNNING)
                {
                    // The product is read once, and only the two schedule options depend on it.
                    var product = this.Product;
                    foreach (var option in SubscriptionOptions)
                    {
                        D2ScheduledEvent e = null;
                        switch (option)
                        {
                            case D2SubscriptionOptions.ReportPulse:
                                e = new ReportPulse(this);
                                break;
                            case D2SubscriptionOptions.AuditAging:
                                e = new AuditCleanAgent(this);
                                break;
                            case D2SubscriptionOptions.IISLogAging:
                                e = new IISLogClean(this);
                                break;
                            case D2SubscriptionOptions.ReplicationMonitoring:
                                e = new BLDatabaseReplicationStatus(this);
                                break;
                            case D2SubscriptionOptions.ScheduleAging:
                                if (product == Flow.Common.SerialEnum.Product.VEEPLAY)
                                {
                                    e = new BRAgePrograms(this);
                                }
                                else if (product == Flow.Common.SerialEnum.Product.SAS)
                                {
                                    e = new ExpiredScheduleAgent(this);
                                }
                                break;
                            case D2SubscriptionOptions.ScheduleExtending:
                                if (product == Flow.Common.SerialEnum.Product.VEEPLAY)
                                {
                                    e = new BRExtendRecurrence(this);
                                }
                                else if (product == Flow.Common.SerialEnum.Product.SAS)
                                {
                                    e = new ExtendRecurrenceAgent(this);
                                }
                                break;
                            case D2SubscriptionOptions.ScoreAging:
                                e = new ExpiredScoreAgent(this);
                                break;
                            case D2SubscriptionOptions.StoryAging:
                                e = new ExpiredStoryAgent(this);
                                break;
                            case D2SubscriptionOptions.ElectionAging:
                                e = new ElectionCleanAgent(this);
                                break;
                            case D2SubscriptionOptions.EventAging:
                                e = new ExpiredEventAgent(this);
                                break;
                            case D2SubscriptionOptions.ClosingsValidate:
                                e = new ValidateClosingsAgent(this);
                                break;
                            case D2SubscriptionOptions.AsRunAging:
                                e = new AsRunCleanAgent(this);
                                break;
                            case D2SubscriptionOptions.AssetAging:
                                e = new ExpiredAssetAgent(this);
                                break;
                        }
                        if (e != null)
                        {
                            scheduledEvents.Add(e);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                ErrorLog.Log("FlowSubscriptionInstance:InitEvents", ex);
            }
        }
    }
}

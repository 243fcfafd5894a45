/*
 * Builds one unstarted Task<bool> that asks the shared progress object for a flush sized to the
 * configured meter size and then waits for it. StartWork hands the current progress object to the
 * private builder, and the caller has to start the returned task. The task polls FlushDone once a
 * second for up to five minutes and then always waits one more minute. It returns true whether or
 * not the flush reported completion.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CordonelPreadjustmentUi.Processes.Itinerary;

#endregion

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class FlushProcess : BaseProcess
    {
        public FlushProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, 
            string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        { }

        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }
        private List<Task> doWorkProcess(CordonelPreadjustmentUi.Processes.Itinerary.ProcessProgress pp)
        {
            var result = new List<Task>();

            // Only created here, never started; whoever receives the list starts it.
            result.Add(new Task<bool>((() =>
            {
                pp.DebugMessage(@"Performing " + ProcessName + @" procedure");
                pp.RequestFlush(pp.Setting.MeterSize);
                // Task that waits until Flush has been completed, runs for five minutes
                DateTimeOffset deadline = DateTimeOffset.UtcNow.AddMinutes(5);
                while (!pp.FlushDone)
                {
                    if (deadline < DateTimeOffset.UtcNow)
                    {
                        pp.DebugMessage(@"Flush time out!");
                        // A timeout only ends the polling: the extra minute below still runs and
                        // the task still returns true.
                        break;
                    }
                    Thread.Sleep(1000);
                }

                // Wait an additional minute for Flush to be really done
                DateTime limit = DateTime.UtcNow.AddMinutes(1);
                while (DateTime.UtcNow < limit)
                {
                    Thread.Sleep(1000);
                }
                // True even after a timeout, so the outcome is only visible through the "Flush
                // time out!" debug message.
                return true;
            })));

            return result;
        }
    }
}

/*
 * Returns one unstarted Task<bool> that only writes debug messages: a start marker and the number
 * of meter and temp-meter slots. It always returns true. StartWork passes the current progress
 * object to the private builder, and the caller decides when the task runs.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CordonelPreadjustmentUi.Processes.Itinerary;

#endregion

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class PrepareTestProcess : BaseProcess
    {
        public PrepareTestProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, 
            string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        { }

        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }
        private List<Task> doWorkProcess(CordonelPreadjustmentUi.Processes.Itinerary.ProcessProgress pp)
        {
            try
            {
                var lstTasks = new List<Task>();

                // Prepare the test, might do something, depends on what we need
                lstTasks.Add(new Task<bool>((() =>
                {

                    pp.DebugMessage(@"test start");
                    pp.DebugMessage($"found {MeterStateCtls.Count} slots for meters");
                    pp.DebugMessage($"found {TempMeterStateCtls.Count} slots for temp meters");
                    return true;
                })));
                return lstTasks;
            }
            catch (Exception e)
            {
                // Covers only building the list; the task body runs later, when started, outside
                // this try block.
                throw new ApplicationException("PrepareTestProcess", e);
            }
        }
    }
}

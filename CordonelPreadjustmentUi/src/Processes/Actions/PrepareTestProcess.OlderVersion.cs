/*
 * Supplies a preparation step whose single task only logs a start message and the number of meter
 * and thermometer slots it was given, with no hardware access. An exception raised while building
 * the task list is wrapped and rethrown to StartProcess.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PreAdjustmentControl;
using CordonelPreadjustmentUi.Helper;
using CordonelPreadjustmentUi.Processes.Itinerary;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class PrepareTestProcess : BaseProcess
    {
        public PrepareTestProcess(string processName, StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS) : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        public override List<Task> StartWork()
        {
            return this.doWorkProcess(this.CurrentProcessProgress);
        }

        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            try
            {
                var listOfProcessTasks = new List<Task>();

                
                listOfProcessTasks.Add(new Task<bool>(() =>
                {
                    pp.DebugMessage("test start");


                    // The counts cover every slot passed to StartProcess, enabled or not, because
                    // the lists are assigned before StartWork runs.
                    pp.DebugMessage($"found {MeterStateCtls.Count} slots for meters");
                    pp.DebugMessage($"found {TempMeterStateCtls.Count} slots for temp meters");


                    

                    return true;
                }));
                                
                return listOfProcessTasks;
            }
            catch (Exception ex)
            {
                // StartProcess catches this, logs it and marks every enabled control failed.
                throw new ApplicationException("PrepareTestProcess", ex);
            }
        }
    }
}

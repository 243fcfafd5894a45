/*
 * Runs the flush step of a test sequence. It builds one unstarted task that asks the test bench to
 * flush for the configured meter size. The task then polls FlushDone once a second until the bench
 * reports completion or five minutes pass. BaseProcess.StartProcess starts this task and waits for
 * it. The task returns true even on timeout, so the step's outcome rests only on the meter
 * controls' Failed flags.
 */
using Logic.ProductionToProductMapper.Cordonel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CordonelPreadjustmentUi.Processes.Itinerary;
using CordonelPreadjustmentUi.Helper;
using PreAdjustmentControl;
using CordonelPreadjustmentUi.Parameters;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class FlushProcess : BaseProcess
    {
        public FlushProcess(string processName, StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS) : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
            
           
            
        }

        public override List<Task> StartWork()
        {
           return doWorkProcess( this.CurrentProcessProgress);
        }

        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            var ActiveMeterList = this.MeterStateCtls.Where(e => e.IsEnabled).ToList();
            var listOfProcessTasks = new List<Task>();


            listOfProcessTasks.Add(new Task<bool>(() =>
            {


                pp.DebugMessage("Performing " + ProcessName + " procedure");
                // RequestFlush clears FlushDone before raising its event, so a flag left true by
                // an earlier flush cannot end this wait early.
                pp.RequestFlush(pp.Setting.MeterSize);

                //wait for 5 min or continue when Test bench has commited "flush done"
                var sw = DateTimeOffset.UtcNow.AddMinutes(5);


                while (pp.FlushDone == false)
                {
                    if (sw < DateTimeOffset.UtcNow)
                    {
                        //timeout
                        pp.DebugMessage("Flush time out!");
                        // A timeout only logs and leaves the loop; no control is marked failed.
                        break;
                    }

                    Thread.Sleep(1000);
                }

                return true;
            }));

            return listOfProcessTasks;
        }

       
    }
}

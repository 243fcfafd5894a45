/*
 * Declares the two calls a pre-adjustment step offers. StartWork returns the tasks of its work,
 * and StartProcess takes the run's progress with the meter and thermometer slot controls and
 * returns a progress.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CordonelPreadjustmentUi.Processes.Itinerary;

namespace CordonelPreadjustmentUi.Processes
{
    /// <summary>
    /// A pre-adjustment step as the sequence runs it.
    /// </summary>
    public interface IProcess
    {
        List<Task> StartWork();

        ProcessProgress StartProcess(
            ProcessProgress pp,
            List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl> MeterCtsl,
            List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl> TempMeterCtls);
    }
}

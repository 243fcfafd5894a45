/*
 * Chooses the flush flow rate and duration for a meter size and builds a message about them. Only
 * the 15 mm size has its own case, and every other size gets the same 40 m³/h for 120 s with a
 * warning.
 */
using System;

using Logic.ProductionToProductMapper.Cordonel;

namespace Jaltelio.Common.Ui.CordonelPreadjustmentUi.Parameters
{
    public class FlushParams
    {
        public int DurationS { get; private set; }
        public int FlowrateQmH { get; private set; }
        public string Message { get; private set; }

        public FlushParams(MeterSize meterSize)
        {


            switch (meterSize)
            {
                case MeterSize.QN_15mm:
                    FlowrateQmH = 40;
                    DurationS = 120;
                    break;
                default:
                    // GetHashCode on the enum yields its numeric value, so the size appears as a
                    // number.
                    Message = String.Format("Warning no parameter for meter size {0} use default!{1}", meterSize.GetHashCode(), Environment.NewLine);
                    FlowrateQmH = 40;
                    DurationS = 120;
                    break;
            }

            // The description is built only when no warning was set, so a message never holds
            // both.
            if (String.IsNullOrEmpty(Message))
            {
                Message = String.Format("{0} Flush for meter size {1}: {2} Flow {3}m³/h for {4}S", Message, meterSize.GetHashCode(), Environment.NewLine, FlowrateQmH, DurationS);
            }

        }

    }
}

/*
 * A meter state control that shows a thermometer image; the slot constructor marks a meter as
 * present, while the text constructor builds a label-only control with HasMeter false.
 */
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Properties;

namespace CordonelPreadjustmentUi
{
    public class TempMeterStateControl : MeterStateControl
    {
        public bool HasMeter { get; set; } 

        public TempMeterStateControl(int slot) : base(slot)
        {
            HasMeter = true;
            setImage(Resources.thermometer);
        }

        public TempMeterStateControl(string text) : base(text)
        {
            HasMeter = false;
            setImage(Resources.thermometer);
        }
    }
}

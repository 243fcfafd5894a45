/*
 * A meter state control for a temperature slot that always shows the thermometer image.
 */
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Properties;

namespace CordonelPreadjustmentUi
{
    public class TempMeterStateControl : MeterStateControl
    {
        private bool _hasMeter;

        public bool HasMeter
        {
            get
            {
                return _hasMeter;
            }
            set
            {
                _hasMeter = value;
            }
        }

        public TempMeterStateControl(int slot) : base(slot)
        {
            this.HasMeter = true;
            this.setImage(Resources.thermometer);
        }

        /// <summary>
        /// Built from a text label instead of a slot number, so HasMeter starts false. The slot
        /// constructor sets it true.
        /// </summary>
        public TempMeterStateControl(string text) : base(text)
        {
            this.HasMeter = false;
            this.setImage(Resources.thermometer);
        }
    }
}

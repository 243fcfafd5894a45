/*
 * Holds a PCB identifier, a password and a slot; the two-argument constructor sets only the first
 * two, leaving Slot at zero.
 */
namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class TempFlanschPaswordItem
    {
        #region Public Properties

        public string PcbID { get; set; }

        public string Password { get; set; }

        public int Slot { get; set; }
            #endregion

        public TempFlanschPaswordItem() { }
        public TempFlanschPaswordItem(string pcbID, string password) 
        {
            this.PcbID = pcbID;
            this.Password = password;
        }
    }
}

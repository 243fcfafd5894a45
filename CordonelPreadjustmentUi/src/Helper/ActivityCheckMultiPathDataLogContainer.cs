using CordonelPreadjustmentUi.Helper.Extensions;
using System;

namespace CordonelPreadjustmentUi.Helper
{
    /// <summary>
    /// Adds the time of the last write to the per-path values.
    /// </summary>
    public class ActivityCheckMultiPathDataLogContainer<T>  : MultiPathDataLogContainer<T>
    {
        DateTimeOffset? LastUpdate = null;
 

        public ActivityCheckMultiPathDataLogContainer(int NumberOfPaths) : base(NumberOfPaths)
        {
            // The timestamp is set here, so the age counts from construction until the first
            // Update.
            setUpdateTime();
        }
        /// <summary>
        /// Liefert die Sekunden seit dem letzten Update
        /// Lieferung &lt; 0 bedeutet, dass bis jetzt noch kein Update/Aufteilung auf Path kam.
        /// </summary>
        /// <returns></returns>
        public double GetSecondsSinceLastUpdate()
        {
            // UTC keeps the age independent of local clock changes.
            if(LastUpdate.HasValue )
                return (DateTimeOffset.UtcNow - LastUpdate.Value).TotalSeconds;
            else
                return -1.0; 
        }

        private void setUpdateTime()
        {
            LastUpdate = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// This hides the base method rather than overriding it. Calls through a
        /// MultiPathDataLogContainer&lt;T&gt; reference skip the timestamp.
        /// </summary>
        public new void Update(int? Path = null, T value = default(T))
        {
            setUpdateTime();
            base.Update(Path, value);
        }
    }
}

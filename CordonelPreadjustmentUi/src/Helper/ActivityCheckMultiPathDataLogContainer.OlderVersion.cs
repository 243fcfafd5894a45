/*
 * Stamps the moment of each write onto the per-path value container, so a caller can ask how many
 * seconds have passed since creation or the last Update through this type.
 */
using System;

namespace CordonelPreadjustmentUi.Helper
{
    public class ActivityCheckMultiPathDataLogContainer<T> : MultiPathDataLogContainer<T>
    {
        private DateTimeOffset? LastUpdate = null;

        public ActivityCheckMultiPathDataLogContainer(int NumberOfPaths) : base(NumberOfPaths)
        {
            setUpdateTime();
        }

        public double GetSecondsSinceLastUpdate()
        {
            if (LastUpdate == null)
            {
                return -1;
            }
            else
                return (DateTimeOffset.UtcNow - LastUpdate.Value).TotalSeconds;
        }

        private void setUpdateTime()
        {
            LastUpdate = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// This hides the base Update rather than overriding it, so a call made through a
        /// base-class reference skips the timestamp refresh.
        /// </summary>
        public new void Update(int? Path = null, T value = default(T))
        {
            setUpdateTime();

            base.Update(Path, value);
        }



    }
}

using System.Collections.Concurrent;

namespace Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions
{
    /// <summary>
    /// net48's ConcurrentQueue has no Clear; this one drains the queue.
    /// </summary>
    public static class ConcurrentQueueExt
    {
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.TryDequeue(out _))
            {
            }
        }
    }
}

using System.Collections.Concurrent;
using System.Linq;

namespace CordonelPreadjustmentUi.Helper
{
    /// <summary>
    /// This represents the data log container. It holds and provides all
    /// data that will/could be logged for a group of meters (MeterStateControl)
    /// </summary>
    public class MultiPathDataLogContainer<T>
    {
        /// <summary>
        /// Path index to value; paths are numbered from 0 up to the path count minus 1.
        /// </summary>
        private ConcurrentDictionary<int, T> PathValueDic = new ConcurrentDictionary<int, T>();

        public MultiPathDataLogContainer(int NumberOfPaths)
        {
            // initialize
            for (int i = 0; i < NumberOfPaths; i++)
            {
                PathValueDic.AddOrUpdate(i, default(T), (key, oldValue) => default(T));
            }
        }

        public MultiPathDataLogContainer(int NumberOfPaths, T defaultVal)
        {
            for (int i = 0; i < NumberOfPaths; i++)
            {
                PathValueDic.AddOrUpdate(i, defaultVal, (key, oldValue) => defaultVal);
            }
        }

        /// <summary>
        /// Used to update the data of a path
        /// </summary>
        public void Update(int? Path = null, T value = default(T))
        {
            // A given path is added if it is missing, which can raise the path count. A null path
            // sets every existing path to the value.
            if (Path != null)
                PathValueDic.AddOrUpdate(Path.Value, value, (oldKey, oldValue) => value);
            else
            {
                foreach (var kv in PathValueDic)
                {
                    PathValueDic.AddOrUpdate(kv.Key, value, (oldKey, oldValue) => value);
                }
            }
        }

        /// <summary>
        /// An unknown path makes First() throw InvalidOperationException.
        /// </summary>
        public T Get(int Path)
        {
            return PathValueDic.Where(f => f.Key == Path).First().Value;
        }

        public int GetPathCount()
        {
            return PathValueDic.Count;
        }

        /// <summary>
        /// Resets all values to default while keeping the count. Paths added beyond index count
        /// minus 1 are renumbered from 0.
        /// </summary>
        internal void Clear()
        {
            int count = GetPathCount();

            PathValueDic.Clear();
            for (int i = 0; i < count; i++)
            {
                PathValueDic.AddOrUpdate(i, default(T), (key, oldValue) => default(T));
            }
        }
    }
}

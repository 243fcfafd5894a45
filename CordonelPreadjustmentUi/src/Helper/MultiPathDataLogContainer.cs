/*
 * Keeps one value of type T per integer path in a ConcurrentDictionary, which the constructors
 * seed with keys 0 to NumberOfPaths-1. Update writes one path or, when no path is given, every
 * existing one; Get reads one, and Clear resets keys 0 to count-1 to default(T). The
 * activity-checking subclass hides Update so it can record the time before calling this one.
 */
using CordonelPreadjustmentUi.Helper.Extensions;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace CordonelPreadjustmentUi.Helper
{
        public class MultiPathDataLogContainer<T> 
    {
        ConcurrentDictionary<int, T> PathValueDic = new ConcurrentDictionary<int, T>();

        public MultiPathDataLogContainer(int NumberOfPaths)
        {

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

        public void Update(int? Path = null, T value = default(T))
        {
            if (Path != null)
            {
                // A path that is not yet present is added, so the count can grow past
                // NumberOfPaths.
                PathValueDic.AddOrUpdate(Path.Value, value, (oldKey, oldValue) => value);
            }
            else
            {
                foreach (var item in PathValueDic)
                {
                    PathValueDic.AddOrUpdate(item.Key, value, (oldKey, oldValue) => value);
                }
            }
        }

        public T Get(Int32 Path)
        {
            // First throws InvalidOperationException when no key matches Path.
            return PathValueDic.First(f => f.Key == Path).Value;
        }

        public int GetPathCount()
        {
            return PathValueDic.Count();
        }

        internal void Clear()
        {
            int pathCount = GetPathCount();
            PathValueDic.Clear();

            // Rebuilds keys 0 to count-1 with default(T), not with the constructor's defaultVal,
            // so keys 0, 1, 2 plus an added 7 become keys 0 to 3.
            for (int i = 0; i < pathCount; i++)
            {
                PathValueDic.AddOrUpdate(i, default(T), (key, oldValue) => default(T));
            }
        }
    }
}

// Stand-in for the maker's Jaltelio.Common.CommonCore library: the sync marks of the meter's
// streaming protocol and of measurement records.
namespace Jaltelio.Common.CommonCore.Consts
{
    public enum SyncMarkRecord
    {
        SM_NoSync = 0,
        SM_Sync = 1,
        SM_Flush = 2,
        StartRecord = 3,
        ManualStopRecord = 5,
        TargetReachedStopRecord = 6
    }
}

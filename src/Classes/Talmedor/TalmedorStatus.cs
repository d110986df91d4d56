using System;

namespace Alreno.Classes.Talmedor
{
    /// <summary>
    /// Values of TalmedorCallbackFunctions.TalmedorStatus while a show is made: STARTED while it
    /// runs, STOPED once a stop was asked for.
    /// </summary>
    public static class TalmedorStatus
    {
        public const int STARTED = (int)WLibWrapper.TALMEDOR_STATUS.TALMEDOR_STATUS_RUN;
        public const int STOPED = (int)WLibWrapper.TALMEDOR_STATUS.TALMEDOR_STATUS_EXIT;
    }
}

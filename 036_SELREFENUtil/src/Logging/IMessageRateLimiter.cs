/*
 * Contract for counting timed events against a cut-off frequency, tracking the last write time and
 * allowing a reset.
 */
using System;

namespace SELREFEN.Util.Logging
{
    public interface IMessageRateLimiter
    {
        void Reset();
        void AddEvent();
        void AddEvent(DateTime eventTime);
        bool AtCutOffFreq();
        bool UpdateAndCheck();
        DateTime? LastWrite {get;set;}
        TimeSpan CutOffFreq {get;set;}
    }
}

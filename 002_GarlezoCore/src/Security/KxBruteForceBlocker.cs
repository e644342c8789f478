using System;
using System.Collections.Generic;

namespace Garlezo.Core.Security
{
    /// <summary>
    /// Counts failed attempts (strikes) per IP address. An address with MaxStrikes strikes within
    /// StrikePeriod minutes is blocked; older strikes no longer count.
    /// </summary>
    [Serializable]
    public class KxBruteForceBlocker
    {
        private const int MaxStrikes = 5;
        private const int StrikePeriod = 15;

        private readonly Dictionary<string, List<DateTime>> strikes = new Dictionary<string, List<DateTime>>();

        /// <summary>
        /// Records a strike against the address and returns true when the address is now blocked.
        /// </summary>
        public bool AddStrike(string ipAddress)
        {
            lock (strikes)
            {
                List<DateTime> times;
                if (!strikes.TryGetValue(ipAddress, out times))
                {
                    times = new List<DateTime>();
                    strikes.Add(ipAddress, times);
                }
                DateTime now = DateTime.Now;
                times.RemoveAll(t => t < now.AddMinutes(-StrikePeriod));
                times.Add(now);
                return times.Count >= MaxStrikes;
            }
        }
    }
}

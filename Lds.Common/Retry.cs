using System;
using System.Collections.Generic;
using System.Threading;

namespace Lds.Common
{
    public static class Retry
    {
        /// <summary>
        /// Runs the action up to maxAttempts times, waiting retryInterval between failed tries.
        /// When every try fails, throws one AggregateException holding each try's exception in order.
        /// </summary>
        public static void Try(Action action, TimeSpan retryInterval, int maxAttempts)
        {
            var exceptions = new List<Exception>();
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                    if (attempt < maxAttempts)
                    {
                        Thread.Sleep(retryInterval);
                    }
                }
            }

            throw new AggregateException(exceptions);
        }
    }
}

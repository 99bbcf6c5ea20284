// スタブ: NuGetパッケージ RateLimiter の TimeLimiter の代替。clsSellingPartner が呼ぶメンバーのみ。
// 直近の間隔内に通過した回数が上限未満なら即時に通し、上限に達していれば最も古い通過が間隔外に出るまで待つ。
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RateLimiter
{
    public class TimeLimiter
    {
        private readonly int iMaxCount;
        private readonly TimeSpan tsInterval;
        private readonly Queue<DateTime> lstPassed = new Queue<DateTime>();
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        private TimeLimiter(int _maxcount, TimeSpan _interval)
        {
            iMaxCount = _maxcount;
            tsInterval = _interval;
        }

        /// <summary>
        /// 間隔あたりの最大回数から作成
        /// </summary>
        /// <param name="_maxcount">最大回数</param>
        /// <param name="_interval">間隔</param>
        /// <returns></returns>
        public static TimeLimiter GetFromMaxCountByInterval(int _maxcount, TimeSpan _interval)
        {
            return new TimeLimiter(_maxcount, _interval);
        }

        /// <summary>
        /// 通過できるまで待つ
        /// </summary>
        internal async Task WaitAsync()
        {
            await semaphore.WaitAsync();
            try
            {
                while (lstPassed.Count > 0 && lstPassed.Peek() + tsInterval <= DateTime.UtcNow)
                {
                    lstPassed.Dequeue();
                }
                if (lstPassed.Count >= iMaxCount)
                {
                    var tsWait = lstPassed.Dequeue() + tsInterval - DateTime.UtcNow;
                    if (tsWait > TimeSpan.Zero)
                    {
                        await Task.Delay(tsWait);
                    }
                }
                lstPassed.Enqueue(DateTime.UtcNow);
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}

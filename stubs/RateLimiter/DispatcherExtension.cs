// スタブ: NuGetパッケージ ComposableAsync.Core の代替。TimeLimiter を await できるようにする拡張のみ。
using System.Runtime.CompilerServices;
using RateLimiter;

namespace ComposableAsync
{
    public static class DispatcherExtension
    {
        /// <summary>
        /// await で通過を待つ
        /// </summary>
        /// <param name="_limiter">リミッター</param>
        /// <returns></returns>
        public static TaskAwaiter GetAwaiter(this TimeLimiter _limiter)
        {
            return _limiter.WaitAsync().GetAwaiter();
        }
    }
}

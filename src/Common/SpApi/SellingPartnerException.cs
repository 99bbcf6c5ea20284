/*
 * Exception whose message holds a status code; the example program catches it and returns exit
 * code 1.
 */
using System;

namespace common.spapi
{
    public class SellingPartnerException : Exception
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="_message">メッセージ(ステータスコード)</param>
        public SellingPartnerException(string _message) : base(_message)
        {
        }
    }
}

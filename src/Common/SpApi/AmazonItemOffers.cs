using System;
using System.Collections.Generic;

namespace common.spapi
{
    /// <summary>
    /// 商品の出品者情報
    /// </summary>
    public class AmazonItemOffers
    {
        /// <summary>
        /// 取得したJSON
        /// </summary>
        public string JSON { get; set; } = "";
        /// <summary>
        /// ASIN
        /// </summary>
        public string ASIN { get; set; } = "";
        /// <summary>
        /// 状態(new,used,collectible)
        /// </summary>
        public string ItemCondition { get; set; } = "";
        /// <summary>
        /// 状態が一致する出品数
        /// </summary>
        public int OfferCount { get; set; }
        /// <summary>
        /// 定価
        /// </summary>
        public decimal ListPrice { get; set; }
        /// <summary>
        /// 出品者
        /// </summary>
        public List<AmazonItemOffer> Offers { get; set; } = new List<AmazonItemOffer>();
    }

    /// <summary>
    /// 出品者
    /// </summary>
    public class AmazonItemOffer
    {
        /// <summary>
        /// 出品者ID
        /// </summary>
        public string SellerId { get; set; }
        /// <summary>
        /// 価格
        /// </summary>
        public decimal ListingPrice { get; set; }
        /// <summary>
        /// 送料
        /// </summary>
        public decimal Shipping { get; set; }
        /// <summary>
        /// ポイント
        /// </summary>
        public decimal PointsNumber { get; set; }
        /// <summary>
        /// 発送までの時間
        /// </summary>
        public AmazonShippingTime ShippingTime { get; set; } = new AmazonShippingTime();
        /// <summary>
        /// 発送元の国
        /// </summary>
        public string ShipsFrom { get; set; } = "";
        /// <summary>
        /// コンディション
        /// </summary>
        public string SubCondition { get; set; } = "";
        /// <summary>
        /// コンディション説明
        /// </summary>
        public string ConditionNotes { get; set; } = "";
        /// <summary>
        /// プライム
        /// </summary>
        public bool IsPrime { get; set; }
        /// <summary>
        /// FBA
        /// </summary>
        public bool IsFulfilledByAmazon { get; set; }
        /// <summary>
        /// 評価数
        /// </summary>
        public int FeedbackCount { get; set; }
        /// <summary>
        /// 高評価率
        /// </summary>
        public decimal SellerPositiveFeedbackRating { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="_sellerid">出品者ID</param>
        public AmazonItemOffer(string _sellerid)
        {
            SellerId = _sellerid;
        }
    }

    /// <summary>
    /// 発送までの時間
    /// </summary>
    public class AmazonShippingTime
    {
        /// <summary>
        /// 最長時間
        /// </summary>
        public int maximumHours { get; set; }
        /// <summary>
        /// 最短時間
        /// </summary>
        public int minimumHours { get; set; }
        /// <summary>
        /// 発送可能日
        /// </summary>
        public DateTime availableDate { get; set; }
        /// <summary>
        /// 発送可能の種類(NOW,FUTURE_WITHOUT_DATE,FUTURE_WITH_DATE)
        /// </summary>
        public string availabilityType { get; set; } = "";
    }
}

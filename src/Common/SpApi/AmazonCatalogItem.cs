using System;
using System.Collections.Generic;

namespace common.spapi
{
    /// <summary>
    /// カタログアイテム
    /// </summary>
    public class AmazonCatalogItem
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
        /// 商品重量(kg)
        /// </summary>
        public decimal item_weight { get; set; }
        /// <summary>
        /// 梱包重量(kg)
        /// </summary>
        public decimal package_weight { get; set; }
        /// <summary>
        /// 商品の長さ(cm)
        /// </summary>
        public decimal item_length { get; set; }
        /// <summary>
        /// 商品の幅(cm)
        /// </summary>
        public decimal item_width { get; set; }
        /// <summary>
        /// 商品の高さ(cm)
        /// </summary>
        public decimal item_height { get; set; }
        /// <summary>
        /// 梱包の長さ(cm)
        /// </summary>
        public decimal package_length { get; set; }
        /// <summary>
        /// 梱包の幅(cm)
        /// </summary>
        public decimal package_width { get; set; }
        /// <summary>
        /// 梱包の高さ(cm)
        /// </summary>
        public decimal package_height { get; set; }
        /// <summary>
        /// 商品説明
        /// </summary>
        public string product_description { get; set; } = "";
        /// <summary>
        /// 箇条書き
        /// </summary>
        public List<string> bullet_point { get; set; } = new List<string>();
        /// <summary>
        /// 商品コード(EAN、JANなど)
        /// </summary>
        public List<AmazonIdentifier> Identifiers { get; set; } = new List<AmazonIdentifier>();
        /// <summary>
        /// 付属品
        /// </summary>
        public List<string> included_components { get; set; } = new List<string>();
        /// <summary>
        /// 定価
        /// </summary>
        public decimal list_price { get; set; }
        /// <summary>
        /// モデル名
        /// </summary>
        public string model_name { get; set; } = "";
        /// <summary>
        /// セット数
        /// </summary>
        public int item_package_quantity { get; set; }
        /// <summary>
        /// ブランド
        /// </summary>
        public string brand { get; set; } = "";
        /// <summary>
        /// 型番
        /// </summary>
        public string part_number { get; set; } = "";
        /// <summary>
        /// 色
        /// </summary>
        public string color { get; set; } = "";
        /// <summary>
        /// メーカー
        /// </summary>
        public string manufacturer { get; set; } = "";
        /// <summary>
        /// モデル番号
        /// </summary>
        public string model_number { get; set; } = "";
        /// <summary>
        /// 商品名
        /// </summary>
        public string item_name { get; set; } = "";
        /// <summary>
        /// サイズ
        /// </summary>
        public string size { get; set; } = "";
        /// <summary>
        /// スタイル
        /// </summary>
        public string style { get; set; } = "";
        /// <summary>
        /// カテゴリーとランキング(表示グループが先頭)
        /// </summary>
        public List<AmazonBrowseClassification> browseClassification { get; set; } = new List<AmazonBrowseClassification>();
        /// <summary>
        /// 画像(バリアントごとに最大のもの)
        /// </summary>
        public List<AmazonImage> images { get; set; } = new List<AmazonImage>();
        /// <summary>
        /// バリエーション
        /// </summary>
        public AmazonRelationships relationships { get; set; } = new AmazonRelationships();
        /// <summary>
        /// アダルト商品
        /// </summary>
        public bool adultProduct { get; set; }
        /// <summary>
        /// 発売日
        /// </summary>
        public DateTime releaseDate { get; set; }
    }

    /// <summary>
    /// 商品コード
    /// </summary>
    public class AmazonIdentifier
    {
        /// <summary>
        /// 種類(EAN、JANなど)
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// 値
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="_type">種類</param>
        /// <param name="_value">値</param>
        public AmazonIdentifier(string _type, string _value)
        {
            type = _type;
            value = _value;
        }
    }

    /// <summary>
    /// 商品画像
    /// </summary>
    public class AmazonImage
    {
        /// <summary>
        /// バリアント(MAIN、PT01など)
        /// </summary>
        public string variant { get; set; }
        /// <summary>
        /// URL
        /// </summary>
        public string link { get; set; }
        /// <summary>
        /// 高さ
        /// </summary>
        public int height { get; set; }
        /// <summary>
        /// 幅
        /// </summary>
        public int width { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="_variant">バリアント</param>
        /// <param name="_link">URL</param>
        public AmazonImage(string _variant, string _link)
        {
            variant = _variant;
            link = _link;
        }
    }

    /// <summary>
    /// カテゴリーとランキング
    /// </summary>
    public class AmazonBrowseClassification
    {
        /// <summary>
        /// カテゴリー名
        /// </summary>
        public string title { get; set; } = "";
        /// <summary>
        /// ランキング
        /// </summary>
        public int rank { get; set; }
    }

    /// <summary>
    /// バリエーション
    /// </summary>
    public class AmazonRelationships
    {
        /// <summary>
        /// 親ASIN
        /// </summary>
        public List<string> parentAsins { get; set; } = new List<string>();
        /// <summary>
        /// 子ASIN
        /// </summary>
        public List<string> childAsins { get; set; } = new List<string>();
        /// <summary>
        /// バリエーションの属性
        /// </summary>
        public List<string> attributes { get; set; } = new List<string>();
    }
}

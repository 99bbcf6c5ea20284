namespace common.spapi.signature
{
    public class AWSAuthenticationCredentials
    {
        /// <summary>
        /// アクセスキー
        /// </summary>
        public string AccessKeyId { get; set; }
        /// <summary>
        /// シークレットキー
        /// </summary>
        public string SecretKey { get; set; }
        /// <summary>
        /// リージョン
        /// </summary>
        public string Region { get; set; }
    }
}

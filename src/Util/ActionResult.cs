namespace cyviRix.Framework.Util
{
    /// <summary>
    /// 動作結果。
    /// </summary>
    public class ActionResult
    {
        /// <summary>
        /// 是否成功。
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 取消。
        /// </summary>
        public bool IsCanceled { get; set; }

        /// <summary>
        /// 訊息。
        /// </summary>
        public string ResultMessage { get; set; }
    }
}

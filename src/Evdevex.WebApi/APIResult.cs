namespace Evdevex.WenApi
{
    /// <summary>
    /// 接口返回结果
    /// </summary>
    public class APIResult<T>
    {
        /// <summary>
        /// 状态码 1成功 其他失败
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// 错误码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 数据对象
        /// </summary>
        public T Data { get; set; }
    }
}

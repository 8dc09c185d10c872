/*
 * Severity levels for tip messages: none, success or error.
 */
namespace Evdevex.Booth
{
    /// <summary>
    /// 提示级别
    /// </summary>
    public enum TipLevel
    {
        None = 0,
        Success = 1,
        Error = 2
    }
}

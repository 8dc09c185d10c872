namespace Evdevex.WenApi.Models
{
    /// <summary>
    /// 登录用户
    /// </summary>
    public class User
    {
    }
}

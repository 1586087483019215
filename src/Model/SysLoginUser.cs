/*
 * Who is logged in: employee id, display and login names, and the client address.
 */
namespace Model
{
    /// <summary>
    /// 登录用户
    /// </summary>
    public class SysLoginUser
    {
        public int EmpID { get; set; }
        public string Name { get; set; }
        public string LoginName { get; set; }
        public string ClientIP { get; set; }
    }
}

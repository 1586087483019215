namespace DAL
{
    /// <summary>
    /// 数据访问类: EmpInfo (人员)
    /// </summary>
    public class EmpInfo
    {
    }
}

namespace Model
{
    /// <summary>
    /// 人员照片 (RsEmpPhoto row)
    /// </summary>
    public class RsEmpPhoto
    {
        public int EmpID { get; set; }
        public string PhotoPath { get; set; }
    }
}

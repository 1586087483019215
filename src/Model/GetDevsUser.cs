namespace Model
{
    /// <summary>设备上的人员: one person authorised on a device (a MachineEmp row).</summary>
    public class GetDevsUser
    {
        public string comid { get; set; }
        public string name { get; set; }
        public string sn { get; set; }
        public string user_id { get; set; }
        public string hasface { get; set; }
        public string Idcard { get; set; }
        public string ic { get; set; }
    }
}

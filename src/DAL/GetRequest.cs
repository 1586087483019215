namespace DAL
{
    /// <summary>
    /// 设备指令请求: the device's pending commands (MachineOperComm)
    /// </summary>
    public partial class GetRequest
    {
        private readonly Model.LTPCache mac;
        private readonly bool isCache;

        public GetRequest(Model.LTPCache _mac, bool _isCache)
        {
            this.mac = _mac;
            this.isCache = _isCache;
        }
    }
}

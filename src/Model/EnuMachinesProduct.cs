namespace Model
{
    /// <summary>设备厂家 (LTPCache.MachinesProduct holds the name)</summary>
    public enum EnuMachinesProduct
    {
        Ordinary
    }
}

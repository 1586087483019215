namespace Model
{
    /// <summary>健康码状态 (stored as int)</summary>
    public enum EnumJKM
    {
        EJKM_NULL = -1,
        LM = 0,
        HM = 1,
        红 = 2,
        身份证 = 3,
        绿色健康卡 = 4,
        电子通行证 = 5,
        其他 = 6
    }

    /// <summary>核验方式 (MachineYzList.YzType)</summary>
    public enum EnumYzType
    {
        人脸识别 = 0,
        人证识别 = 1,
        身份证 = 2,
        二维码 = 3,
        IC卡 = 4,
        身份证联网 = 5,
        身份证联网黑名单 = 6,
        双光谱人证一体机 = 7,
        身份证核验 = 8,
        健康码 = 9,
        注册卡 = 10,
        二代证验证 = 11
    }

    /// <summary>客户定制 (compared by name with the WebCustom setting)</summary>
    public enum WebCustom
    {
        巨哥,
        启锐,
        meltetor
    }
}

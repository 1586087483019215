/*
 * Builds verification records for one device and stores them through DAL.MachineYzList. Each Add,
 * AddJKM and AddBlack overload fills a Model.MachineYzList from its arguments plus the device's
 * DeptID, serial, ID and InSchool. It turns photo arguments into saved file paths through
 * SavePhoto and passes the model to Add(model). That method either adds health-code details taken
 * from modelAddHs and calls AddHS, or calls the plain Add. The overloads that parse "+" in
 * Shenfenzheng split an employee ID out of it.
 */
using DAL;
using Model;
using System;

namespace BLL
{
    public class MachineYzList
    {
        /// <summary>
        /// The device the records belong to. Its fields are copied into every model, and it is
        /// passed to the DAL and to the photo saver.
        /// </summary>
        private LTPCache mac = null;

        private string SiteAndAttendance = null;

        private string HRServerPhotoPath = null;

        /// <summary>
        /// Created once per instance, bound to this device.
        /// </summary>
        private readonly DAL.MachineYzList dal = null;

        public MachineYzList(LTPCache _mac, string _SiteAndAttendance, string _HRServerPhotoPath)
        {
            this.mac = _mac;
            this.SiteAndAttendance = _SiteAndAttendance;
            this.HRServerPhotoPath = _HRServerPhotoPath;
            this.dal = new DAL.MachineYzList(_mac);
        }

        /// <summary>
        /// 其他设备使用
        /// </summary>
        public Model.MachineYzList modelAddHs = null;

        /// <summary>
        /// Final step for every overload, returning the DAL result. When modelAddHs has been set,
        /// it copies that object's health-code address and date, region, area code, version and
        /// nucleic acid organ and time onto model. It then turns the vaccine and nucleic acid
        /// status codes into text and stores the record through AddHS. Otherwise it stores through
        /// the plain Add.
        /// </summary>
        public int Add(Model.MachineYzList model)
        {
            if (this.modelAddHs != null)
            {
                model.guoKangCodeAddr = modelAddHs.guoKangCodeAddr;
                model.guoKangCodeDate = modelAddHs.guoKangCodeDate;
                model.region = modelAddHs.region;
                model.szAreaCode = modelAddHs.szAreaCode;
                model.szVersion = modelAddHs.szVersion;
                model.nucleicAcidOrgan = modelAddHs.nucleicAcidOrgan;
                model.nucleicAcidTime = modelAddHs.nucleicAcidTime;

                // Codes "0" to "3" map to their own labels, and any other value, null included,
                // gets the last label. The text is written back into modelAddHs itself before
                // being copied to model.
                if (modelAddHs.vaccineStatus == "0")
                {
                    modelAddHs.vaccineStatus = "未接种";
                }
                else if (modelAddHs.vaccineStatus == "1")
                {
                    modelAddHs.vaccineStatus = "已接种1针";
                }
                else if (modelAddHs.vaccineStatus == "2")
                {
                    modelAddHs.vaccineStatus = "已接种2针";
                }
                else if (modelAddHs.vaccineStatus == "3")
                {
                    modelAddHs.vaccineStatus = "已接种3针";
                }
                else
                {
                    modelAddHs.vaccineStatus = "完成接种";
                }

                // Same pattern: "0", "1" and "2" have their own labels, and anything else falls to
                // the last one.
                if (modelAddHs.nucleicAcidTest == "0")
                {
                    modelAddHs.nucleicAcidTest = "无记录";
                }
                else if (modelAddHs.nucleicAcidTest == "1")
                {
                    modelAddHs.nucleicAcidTest = "阴性";
                }
                else if (modelAddHs.nucleicAcidTest == "2")
                {
                    modelAddHs.nucleicAcidTest = "阳性";
                }
                else
                {
                    modelAddHs.nucleicAcidTest = "已过期";
                }

                model.nucleicAcidTest = modelAddHs.nucleicAcidTest;
                model.vaccineStatus = modelAddHs.vaccineStatus;

                return dal.AddHS(model);
            }
            else
            {
                return dal.Add(model);
            }
        }

        /// <summary>
        /// 添加记录
        /// </summary>
        public int Add(EnumYzType yzType, DateTime CheckTime, string Shenfenzheng, string Name, int intJKM,
             string temperature, bool AllowOpen, string EmpPhotoNow)
        {
            // Only empty strings get placeholders; a null ID or name is passed on unchanged.
            if (Shenfenzheng == "")
                Shenfenzheng = "******";
            if (Name == "")
                Name = "***";
            // A null or empty temperature becomes -1. Otherwise decimal.Parse is used, which
            // throws on text such as "abc"; that is not caught here, so the record is not stored.
            // The current photo always goes through SavePhoto, and CompareResult -1 marks that no
            // comparison was made.
            Model.MachineYzList model = new Model.MachineYzList
            {
                YzType = (int)yzType,
                CheckTime = CheckTime,
                Shenfenzheng = Shenfenzheng,
                Name = Name,
                JKM = intJKM,
                temperature = string.IsNullOrEmpty(temperature) ? -1 : decimal.Parse(temperature),
                DeptID = mac.DeptID,
                machine_sn = mac.machine_sn,
                MachineID = mac.ID,
                InSchool = mac.InSchool,
                AllowOpen = AllowOpen,
                CompareResult = -1,
                EmpPhotoNow = SavePhoto(CheckTime, EmpPhotoNow)
            };
            return this.Add(model);
        }

        /// <summary>
        /// 添加记录
        /// </summary>
        public int Add(EnumYzType yzType, DateTime CheckTime, string Shenfenzheng, string Name,
            string temperature, bool AllowOpen, string EmpPhoto)
        {
            // Stays -100 when no employee ID is found in Shenfenzheng.
            int EmpID = -100;
            // Splits only when '+' appears after the first character and the split gives exactly
            // two parts. "ABC+123" gives ID "ABC" and EmpID 123. "ABC+" keeps -100. "ABC+x" gives
            // EmpID 0, because a failed TryParse sets it to 0. "+123" and "A+B+C" are left as they
            // are. A null Shenfenzheng throws here.
            if (Shenfenzheng.IndexOf('+') > 0)
            {
                string[] parts = Shenfenzheng.Split('+');
                if (parts.Length == 2)
                {
                    string empIdText = parts[1];
                    if (empIdText == "")
                    {
                    }
                    else
                    {
                        int.TryParse(empIdText, out EmpID);
                    }
                    Shenfenzheng = parts[0];
                }
            }
            Model.MachineYzList model = new Model.MachineYzList
            {
                YzType = (int)yzType,
                CheckTime = CheckTime,
                Shenfenzheng = Shenfenzheng,
                Name = Name,
                JKM = (int)EnumJKM.EJKM_NULL,
                temperature = string.IsNullOrEmpty(temperature) ? -1 : decimal.Parse(temperature),
                EmpID = EmpID,
                DeptID = mac.DeptID,
                machine_sn = mac.machine_sn,
                MachineID = mac.ID,
                InSchool = mac.InSchool,
                AllowOpen = AllowOpen,
                CompareResult = -1,
            };
            // The single photo goes to EmpPhotoNow for the two online ID types and to EmpPhoto for
            // IC cards. For any other type it is not saved, and both fields keep the model's
            // defaults.
            if (yzType == EnumYzType.身份证联网黑名单 || yzType == EnumYzType.身份证联网)
            {
                model.EmpPhotoNow = SavePhoto(CheckTime, EmpPhoto);
            }
            else if (yzType == EnumYzType.IC卡)
            {
                model.EmpPhoto = SavePhoto(CheckTime, EmpPhoto);
            }
            return this.Add(model);
        }

        /// <summary>
        /// 添加新的比较记录
        /// </summary>
        public int Add(EnumYzType yzType, DateTime CheckTime, string Shenfenzheng, string Name,
            string temperature, bool AllowOpen, string EmpPhoto, string EmpPhotoNow, int CompareResult)
        {
            // Same '+' handling as the overload above. Here both photos are saved and the caller's
            // CompareResult is kept.
            int EmpID = -100;
            if (Shenfenzheng.IndexOf('+') > 0)
            {
                string[] parts = Shenfenzheng.Split('+');
                if (parts.Length == 2)
                {
                    string empIdText = parts[1];
                    if (empIdText == "")
                    {
                    }
                    else
                    {
                        int.TryParse(empIdText, out EmpID);
                    }
                    Shenfenzheng = parts[0];
                }
            }
            Model.MachineYzList model = new Model.MachineYzList
            {
                YzType = (int)yzType,
                CheckTime = CheckTime,
                Shenfenzheng = Shenfenzheng,
                Name = Name,
                JKM = (int)EnumJKM.EJKM_NULL,
                temperature = string.IsNullOrEmpty(temperature) ? -1 : decimal.Parse(temperature),
                EmpID = EmpID,
                DeptID = mac.DeptID,
                machine_sn = mac.machine_sn,
                MachineID = mac.ID,
                InSchool = mac.InSchool,
                AllowOpen = AllowOpen,
                CompareResult = CompareResult,
                EmpPhoto = SavePhoto(CheckTime, EmpPhoto),
                EmpPhotoNow = SavePhoto(CheckTime, EmpPhotoNow)
            };
            return this.Add(model);
        }

        /// <summary>
        /// 添加记录
        /// </summary>
        public int AddJKM(EnumYzType yzType, DateTime CheckTime, string Shenfenzheng, string Name,
            string temperature, bool AllowOpen, string EmpPhoto, EnumJKM intJKM)
        {
            // Same ID parsing. The caller's health-code enum is stored in JKM instead of
            // EJKM_NULL.
            int EmpID = -100;
            if (Shenfenzheng.IndexOf('+') > 0)
            {
                string[] parts = Shenfenzheng.Split('+');
                if (parts.Length == 2)
                {
                    string empIdText = parts[1];
                    if (empIdText == "")
                    {
                    }
                    else
                    {
                        int.TryParse(empIdText, out EmpID);
                    }
                    Shenfenzheng = parts[0];
                }
            }
            Model.MachineYzList model = new Model.MachineYzList
            {
                YzType = (int)yzType,
                CheckTime = CheckTime,
                Shenfenzheng = Shenfenzheng,
                Name = Name,
                JKM = (int)intJKM,
                temperature = string.IsNullOrEmpty(temperature) ? -1 : decimal.Parse(temperature),
                DeptID = mac.DeptID,
                machine_sn = mac.machine_sn,
                MachineID = mac.ID,
                InSchool = mac.InSchool,
                AllowOpen = AllowOpen,
                CompareResult = -1,
                EmpID = EmpID,
            };

            // Unlike Add, the dual-spectrum type also routes the photo to EmpPhotoNow.
            if (yzType == EnumYzType.身份证联网黑名单 || yzType == EnumYzType.身份证联网 || yzType == EnumYzType.双光谱人证一体机)
            {
                model.EmpPhotoNow = SavePhoto(CheckTime, EmpPhoto);
            }
            else if (yzType == EnumYzType.IC卡)
            {
                model.EmpPhoto = SavePhoto(CheckTime, EmpPhoto);
            }

            return this.Add(model);
        }

        /// <summary>
        /// 添加新的比较记录
        /// </summary>
        public int AddJKM(EnumYzType yzType, DateTime CheckTime, string Shenfenzheng, string Name,
            string temperature, bool AllowOpen, string EmpPhoto, string EmpPhotoNow, int CompareResult, EnumJKM intJKM)
        {
            // Combines the comparison fields and the caller's health-code value with the same ID
            // parsing.
            int EmpID = -100;
            if (Shenfenzheng.IndexOf('+') > 0)
            {
                string[] parts = Shenfenzheng.Split('+');
                if (parts.Length == 2)
                {
                    string empIdText = parts[1];
                    if (empIdText == "")
                    {
                    }
                    else
                    {
                        int.TryParse(empIdText, out EmpID);
                    }
                    Shenfenzheng = parts[0];
                }
            }
            Model.MachineYzList model = new Model.MachineYzList
            {
                YzType = (int)yzType,
                CheckTime = CheckTime,
                Shenfenzheng = Shenfenzheng,
                Name = Name,
                JKM = (int)intJKM,
                temperature = string.IsNullOrEmpty(temperature) ? -1 : decimal.Parse(temperature),
                EmpID = EmpID,
                DeptID = mac.DeptID,
                machine_sn = mac.machine_sn,
                MachineID = mac.ID,
                InSchool = mac.InSchool,
                AllowOpen = AllowOpen,
                CompareResult = CompareResult,
                EmpPhoto = SavePhoto(CheckTime, EmpPhoto),
                EmpPhotoNow = SavePhoto(CheckTime, EmpPhotoNow)
            };
            return this.Add(model);
        }

        /// <summary>
        /// 添加记录
        /// </summary>
        public int AddBlack(EnumYzType yzType, DateTime CheckTime, string Shenfenzheng, string Name, string temperature,
            bool AllowOpen, string EmpPhoto, bool IsBlack)
        {
            // The AddBlack overloads do no '+' parsing, so Shenfenzheng is stored as given and
            // EmpID keeps the model default. IsBlack is the only extra field set.
            Model.MachineYzList model = new Model.MachineYzList
            {
                YzType = (int)yzType,
                CheckTime = CheckTime,
                Shenfenzheng = Shenfenzheng,
                Name = Name,
                JKM = (int)EnumJKM.EJKM_NULL,
                temperature = string.IsNullOrEmpty(temperature) ? -1 : decimal.Parse(temperature),
                IsBlack = IsBlack,
                DeptID = mac.DeptID,
                machine_sn = mac.machine_sn,
                MachineID = mac.ID,
                InSchool = mac.InSchool,
                AllowOpen = AllowOpen,
                CompareResult = -1,
            };

            if (yzType == EnumYzType.身份证联网黑名单 || yzType == EnumYzType.身份证联网)
            {
                model.EmpPhotoNow = SavePhoto(CheckTime, EmpPhoto);
            }
            else if (yzType == EnumYzType.IC卡)
            {
                model.EmpPhoto = SavePhoto(CheckTime, EmpPhoto);
            }

            return this.Add(model);
        }

        /// <summary>
        /// 添加记录
        /// </summary>
        public int AddBlack(EnumYzType yzType, DateTime CheckTime, string Shenfenzheng, string Name, string temperature, bool AllowOpen, string EmpPhoto,
          string EmpPhotoNow, int CompareResult, bool IsBlack)
        {
            // Comparison variant of AddBlack: both photos are saved and the caller's CompareResult
            // is kept.
            Model.MachineYzList model = new Model.MachineYzList
            {
                YzType = (int)yzType,
                CheckTime = CheckTime,
                Shenfenzheng = Shenfenzheng,
                Name = Name,
                JKM = (int)EnumJKM.EJKM_NULL,
                temperature = string.IsNullOrEmpty(temperature) ? -1 : decimal.Parse(temperature),
                IsBlack = IsBlack,
                DeptID = mac.DeptID,
                machine_sn = mac.machine_sn,
                MachineID = mac.ID,
                InSchool = mac.InSchool,
                AllowOpen = AllowOpen,
                CompareResult = CompareResult,
                EmpPhoto = SavePhoto(CheckTime, EmpPhoto),
                EmpPhotoNow = SavePhoto(CheckTime, EmpPhotoNow)
            };
            return this.Add(model);
        }

        /// <summary>
        /// Treats only strings longer than 500 characters as image data. Null, empty or shorter
        /// strings return "" without touching the disk. Otherwise it returns whatever
        /// JKMImage.SavePic gives back for the data, the DBUtility.Util.BSPath folder, the
        /// recognition time and this device.
        /// </summary>
        public string SavePhoto(DateTime recog_time, string basephotoes)
        {
            string photoSavePath = "";
            if (!string.IsNullOrEmpty(basephotoes) && basephotoes.Length > 500)
            {
                photoSavePath = JKMImage.SavePic(basephotoes, DBUtility.Util.BSPath, recog_time, mac);
            }
            return photoSavePath;
        }
    }
}

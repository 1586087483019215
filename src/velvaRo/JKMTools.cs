/*
 * Decides whether a gate device may open its relay for a face match, an ID-card read or a scanned
 * QR code. It fills the caller's EventBackInfoJKM with the colour, spoken text, display text,
 * picture and status to show. Each public method resolves the person through site-worker, employee
 * or visitor lookups. It then either sends name, ID number and temperature to a checking service
 * (E7SM4FJM, E7ZTFJM or E7SM4JDD) or reads a healthInfo already carried in the event. Verdicts are
 * logged through a MachineYzList built per call, and employee passes also write through
 * KqJLUpload.AddJL. Nothing is kept between calls; all state lives in locals and the ref result.
 */
using DAL;
using DBUtility;
using LTP.Common;
using Model;
using Model.velvaRo;
using Model.yfCallback;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web;

namespace BLL.velvaRo
{
    /// <summary>
    /// Holds only static methods and no fields, so every call starts from fresh locals and the
    /// methods can be called in any order. The plain variants call an external checking service and
    /// branch on its CheckFlag. The *_New variants branch on healthInfo.qrCodeStatus from the
    /// incoming event and send nothing out. The FK, FKHL, SJFY and SJFYHS variants add visitor,
    /// approval or site-report rules on top of the same face and ID-card skeleton.
    /// </summary>
    public class JKMTools
    {
        /// <summary>
        /// Forwards to the full overload with canAddEmp set to false. A successful card-and-face
        /// pass reached through this entry point therefore never reaches EmpInfo.AddEmpByRZ,
        /// whatever interType is.
        /// </summary>
        public static void ValidFace(LTPCache mac, JKMType JKMTType, int interType, string HRServerPhotoPath, BackInfo bakinfo, EventInfo info, ref EventBackInfoJKM ret)
        {
            ValidFace(mac, JKMTType, interType, HRServerPhotoPath, bakinfo, info, false, ref ret);
        }

        /// <summary>
        /// Acts only on eventType 5. Any other event returns with ret unchanged and nothing
        /// recorded. When info.data is null the event is a face match keyed by info.personId;
        /// otherwise data holds an ID-card read. Both paths send the person to
        /// E7SM4FJM.PostSfzByCache for JKMType.FJM or to VilidZT for JKMType.ZT. Any other JKMType
        /// leaves retJKM null, which lands in the check-failed branch. bakinfo is accepted but not
        /// read.
        /// </summary>
        public static void ValidFace(LTPCache mac, JKMType JKMTType, int interType, string HRServerPhotoPath, BackInfo bakinfo, EventInfo info,bool canAddEmp, ref EventBackInfoJKM ret)
        {
            // Request object for the checking service. It is filled only once a name and ID number
            // are known, so early denials never build a request.
            JKM_FJM_SFZ jkmSFZ = new JKM_FJM_SFZ();
            JKM_FJM_Ret.Root retJKM = null;
            // One recorder per call, tagged with the device context, interType as a string and the
            // photo path. Every verdict in this method that is recorded goes through it with the
            // same yzTime.
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);
            // Stays EJKM_NULL unless a green or yellow branch sets it, so a check that returned no
            // usable answer is recorded with EJKM_NULL.
            EnumJKM EJKM = EnumJKM.EJKM_NULL;
            string empid = "";
            string kaoqinhao = "";
            string idcard = "";
            string username = "";
            bool isVisitor = false;
            // Taken once so all myz records from this call share one timestamp. KqJLUpload.AddJL
            // is instead handed a fresh DateTime.Now at the moment it runs.
            DateTime yzTime = DateTime.Now;

            string imagUrl = "";
            if (info.eventType == 5)
            {
                if (info.data == null)
                {//刷脸类型
                    // A personId of "STRANGERBABY" or an empty one means the device matched no
                    // enrolled face. The person is denied at once with no lookup and no external
                    // call, and is recorded under the 陌生人 method with the live image.
                    if (info.personId == "STRANGERBABY" || string.IsNullOrEmpty(info.personId))
                    {//员工市面登记陌生人
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "访客禁止通行";
                        ret.displayModContent = "访客禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                    }
                    else
                    {
                        // interType 1 looks the face up in the DAL.cache site-worker data by
                        // department and personId. A siteEmpId above zero becomes empid, so
                        // siteEmpId 0 leaves empid empty and leads to the deny branch. Any other
                        // interType looks up by kaoqinhao through EmpInfo, which also reports
                        // isVisitor; this method never reads that flag.
                        if (interType == 1)
                        {
                            int siteEmpId = 0;
                            DAL.cache.GetGongDiEmp(mac.DeptID, info.personId, ref siteEmpId, ref idcard, ref username);
                            if (siteEmpId > 0)
                                empid = siteEmpId.ToString();
                        }
                        else
                        {
                            EmpInfo.GetEmpByKaoqinhao(mac, info.personId, ref empid, ref kaoqinhao, ref idcard, ref username, ref isVisitor);
                        }
                        // An empty empid after either lookup means the face is not a known person.
                        // The else branch denies it as 非法用户 and records it as a stranger.
                        if (!string.IsNullOrEmpty(empid))
                        {
                            ret.name = username;
                            ret.idCard = idcard;
                            // A known person with no stored ID number cannot be sent for checking.
                            // The method denies them and writes no myz record on this path.
                            if (string.IsNullOrEmpty(idcard))
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "无有效身份证号码";
                                ret.displayModContent = "无有效身份证号码";
                                ret.isOpenRelay = false;
                            }
                            else
                            {
                                jkmSFZ.userName = username;
                                jkmSFZ.userIdCard = idcard;
                                jkmSFZ.checkTemperature = info.temperature;
                                // The JKMType picks the service. Only the ZT route also puts the
                                // device's machine_sn into userMobile before sending.
                                if (JKMTType == JKMType.FJM)
                                {
                                    retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                                }
                                else if (JKMTType == JKMType.ZT)
                                {
                                    jkmSFZ.userMobile = mac.machine_sn;
                                    VilidZT(jkmSFZ, out retJKM);
                                }
                                // The attendance record is written before the service answer is
                                // examined, so it is added for green, yellow and failed outcomes
                                // alike. imagUrl receives a value here that this method does not
                                // read again.
                                KqJLUpload.AddJL(mac, info.personId, info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                // Green requires retJKM, its Response.Data and a CheckFlag of
                                // exactly "TX". With temperature "36.5" the spoken text is
                                // "36.5度,绿码请通行" and the display is "36.5度绿码请通行". With an empty
                                // temperature they become ",绿码请通行" and "绿码请通行".
                                if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX") //绿码
                                {
                                    ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                    ret.displayModColor = EnumColor.green.ToString();
                                    ret.ttsModContent = string.Format("{0},绿码请通行", string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度"));
                                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.isOpenRelay = true;
                                    EJKM = EnumJKM.LM;
                                    ret.qrCodeStatus = "00";
                                    // The recorded key joins ID number and employee id with a plus
                                    // sign. For ID number A and empid 12 it is "A+12".
                                    myz.AddJKM(EnumYzType.人脸识别, yzTime, string.Format("{0}+{1}", idcard, empid), username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                }
                                else//黄码
                                {
                                    // Data is present but CheckFlag is anything other than "TX",
                                    // including null or empty. This gives a denial with
                                    // qrCodeStatus "01". imgBase64 is assigned twice, and the
                                    // caller receives the later value, hongma_1.png.
                                    if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                                    {
                                        ret.imgBase64 = JKMImage.GetCache("huangma_1.png");
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},黄码禁止通行", username);
                                        ret.displayModContent = "黄码禁止通行";
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.isOpenRelay = false;
                                        EJKM = EnumJKM.HM;
                                        ret.qrCodeStatus = "01";
                                    }
                                    else if (!(retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX"))
                                    {
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},健康码检验失败", username);
                                        ret.displayModContent = "健康码检验失败";
                                        ret.isOpenRelay = false;

                                    }
                                    // One record call covers both non-green outcomes. EJKM
                                    // distinguishes them: HM after a yellow answer, EJKM_NULL
                                    // after a failed check.
                                    myz.AddJKM(EnumYzType.人脸识别, yzTime, string.Format("{0}+{1}", idcard, empid), username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                }
                            }
                        }
                        else
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "非法用户,禁止通行";
                            ret.displayModContent = "非法用户,禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                        }
                    }
                }
                else
                {
                    // ID-card path. data is known to be non-null here because the face path took
                    // the null case.
                    EventInfo_IDCardFace data = info.data;
                    EnumYzType yztype;
                    // Both info.idcardNum and info.personId empty marks a card read with no face
                    // comparison (身份证). Otherwise the event is a card-and-face comparison (人证识别)
                    // whose outcome is in info.result. Either way name and ID number come from the
                    // card.
                    if (string.IsNullOrEmpty(info.idcardNum) && string.IsNullOrEmpty(info.personId))
                    {
                        yztype = EnumYzType.身份证;
                        idcard = data.idNumber;
                        username = data.name;
                    }
                    else
                    {
                        yztype = EnumYzType.人证识别;
                        idcard = data.idNumber;
                        username = data.name;
                    }
                    ret.name = username;
                    ret.idCard = idcard;
                    // A card event with no ID number is denied. It is recorded as 身份证 whatever
                    // yztype was, with the card photo, the live image and a trailing 0.
                    if (string.IsNullOrEmpty(data.idNumber))
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "未读取到身份证,禁止通行";
                        ret.displayModContent = "禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.身份证, yzTime, "STRANGERBABY", "陌生人", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                    }
                    else if (yztype == EnumYzType.人证识别 && info.result != 1 && data != null && !string.IsNullOrEmpty(data.idNumber))
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "人证比对失败,禁止通行";
                        ret.displayModContent = "人证比对失败,禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.人证识别, yzTime, "STRANGERBABY", info.result == 2 ? "人证比对失败" : "其他", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                    }
                    else
                    {
                        jkmSFZ.userName = username;
                        jkmSFZ.userIdCard = idcard;
                        jkmSFZ.checkTemperature = info.temperature;
                        if (JKMTType == JKMType.FJM)
                        {
                            retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                        }
                        else if (JKMTType == JKMType.ZT)
                        {
                            jkmSFZ.userMobile = mac.machine_sn;
                            VilidZT(jkmSFZ, out retJKM);
                        }
                        // In the card path the service is asked before the person is looked up. A
                        // card holder who is not an employee can therefore still be let through on
                        // a green answer.
                        if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX")
                        {
                            ret.displayModColor = EnumColor.green.ToString();

                            // The site lookup by ID number writes empid, kaoqinhao and username
                            // through out parameters. This replaces the card name with the stored
                            // one; a siteEmpId above zero then overrides empid with its string
                            // form.
                            if (interType == 1)
                            {
                                int siteEmpId = 0;
                                DAL.cache.GetGongDiEmpByShenFenzheng(mac.DeptID, idcard, out siteEmpId, out empid, out kaoqinhao, out username);

                                if (siteEmpId > 0)
                                    empid = siteEmpId.ToString();
                            }
                            else
                            {
                                // The same local kaoqinhao is passed for two ref slots. After the
                                // call it holds whichever value the lookup wrote to it last, and
                                // no separate ID-number output is kept.
                                EmpInfo.GetEmpByShenfenzheng(mac, data.idNumber, ref empid, ref kaoqinhao, ref kaoqinhao, ref username, ref isVisitor);
                            }
                            if (!string.IsNullOrEmpty(empid))
                            {
                                ret.displayModColor = EnumColor.green.ToString();
                                if (empid!="")
                                {
                                    // int.Parse throws FormatException if empid is not a plain
                                    // integer string. Card-only reads attach the card photo to the
                                    // attendance record; comparisons attach the live image.
                                    KqJLUpload.AddJL(mac, int.Parse(empid), idcard, username, kaoqinhao, yztype == EnumYzType.身份证 ? info.data.photoPathBase64 : info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                    EJKM = EnumJKM.LM;
                                    ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.isOpenRelay = true;
                                    ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                }
                                else
                                {
                                    EJKM = EnumJKM.LM;
                                    ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.isOpenRelay = true;
                                    ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                }

                            }
                            else
                            {//商家这里 身份证就一定是绿码
                                EJKM = EnumJKM.LM;
                                ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                ret.isOpenRelay = true;
                                ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                if (canAddEmp && yztype== EnumYzType.人证识别 && (interType == 2 || interType == 4) && !string.IsNullOrEmpty(info.img))
                                {
                                    //jdtype 0工地 1商家 2访客  只有商家身份证才能自动插入员工数据
                                    EmpInfo.AddEmpByRZ(data, info.img,mac);
                                }
                            }

                            // Set for every green outcome in the card path, whether or not the
                            // person was found as an employee.
                            ret.qrCodeStatus = "00";
                        }
                        else
                        {
                            // In the card path a non-"TX" answer uses the yellow colour, where the
                            // face path uses red. The spoken text names the card holder from
                            // data.name.
                            if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                            {
                                ret.displayModColor = EnumColor.yellow.ToString();
                                ret.ttsModContent = string.Format("{0},黄码禁止通行", data.name);
                                ret.displayModContent = "黄码禁止通行";
                                ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                ret.isOpenRelay = false;
                                EJKM = EnumJKM.HM;
                                ret.qrCodeStatus = "01";
                            }
                            else
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = string.Format("{0},健康码检验失败", data.name);
                                ret.displayModContent = "健康码检验失败";
                                ret.isOpenRelay = false;
                            }
                        }
                        // Card-only reads use the shorter AddJKM with just the card photo.
                        // Comparisons pass both images plus 1 when the relay opened and 0 when it
                        // did not.
                        if (yztype == EnumYzType.身份证)
                        {
                            myz.AddJKM(yztype, yzTime, string.Format("{0}+{1}", data.idNumber, empid), data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, EJKM);
                        }
                        else
                        {
                            myz.AddJKM(yztype, yzTime, string.Format("{0}+{1}", data.idNumber, empid), data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, ret.isOpenRelay ? 1 : 0, EJKM);
                        }

                    }
                }
            }
        }

        public static void ValidFace_New(LTPCache mac, int interType, string HRServerPhotoPath, BackInfo bakinfo, bool canAddEmp, ref EventBackInfoJKM ret)
        {
            JKM_FJM_SFZ jkmSFZ = new JKM_FJM_SFZ();
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);

            HealthInfoNew healthInfo = null;
            // The null-conditional means a null event yields a null healthInfo and the denial
            // below, not an exception. Later code reads bakinfo.@event directly only after this
            // check has passed.
            healthInfo = bakinfo.@event?.healthInfo;
            if (healthInfo == null)
            {
                ret.displayModColor = EnumColor.red.ToString();
                ret.ttsModContent = "健康码无效";
                ret.displayModContent = "健康码无效";
                ret.isOpenRelay = false;
            }
            else
            {
                // A blank or non-numeric nucleicDateTime leaves the value at 0. The nucleic date
                // fields in ret and the record model are then left unset.
                long nucleicDateTicks =0;
                if (!string.IsNullOrWhiteSpace(healthInfo.nucleicDateTime))
                {
                    long.TryParse(healthInfo.nucleicDateTime, out nucleicDateTicks);
                }
                Model.MachineYzList modelAdd = new Model.MachineYzList();
                DateTime nucleicDate;
                if (nucleicDateTicks > 0)
                {
                    // Integer division by 1000 comes before TicksToDateBySeconds. A parsed value
                    // of 1650000000123 is passed on as 1650000000, with the remainder dropped.
                    // Zero or negative values skip this block entirely.
                    nucleicDate = Util.TicksToDateBySeconds(nucleicDateTicks / 1000);
                    // The trailing ":00" is a literal, so the stored text always shows zero
                    // seconds whatever the actual second was.
                    healthInfo.nucleicDate = nucleicDate.ToString("yyyy-MM-dd HH:mm:00");
                    ret.nucleicDate = healthInfo.nucleicDate;
                    ret.nucleicStatus = healthInfo.nucleicStatus;
                    modelAdd.nucleicAcidTime = nucleicDate;
                }
                // ret.vaccinate is copied only when non-empty, but the record model below takes
                // healthInfo.vaccinate as it is, empty or null included.
                if (!string.IsNullOrEmpty(healthInfo.vaccinate))
                {
                    ret.vaccinate = healthInfo.vaccinate;
                }
                ret.name = healthInfo.name;
                ret.idCard = healthInfo.idCard;
                modelAdd.vaccineStatus = healthInfo.vaccinate;
                modelAdd.nucleicAcidOrgan = "";
                modelAdd.nucleicAcidTest = healthInfo.nucleicStatus;
                // Assigned before any Add or AddJKM call on myz in this method, so the nucleic and
                // vaccine data are attached to the recorder when those calls run.
                myz.modelAddHs = modelAdd;
                
                EnumJKM EJKM = EnumJKM.EJKM_NULL;
                string empid = "";
                string kaoqinhao = "";
                string idcard = "";
                string username = "";
                bool isVisitor = false;
                DateTime yzTime = DateTime.Now;

                if (bakinfo.@event.eventType == 5)
                {
                  
                   EventInfo info= bakinfo.@event;
                    if (info.data == null)
                    {//刷脸类型
                        if (info.personId == "STRANGERBABY" || string.IsNullOrEmpty(info.personId))
                        {//员工市面登记陌生人
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "访客禁止通行";
                            ret.displayModContent = "访客禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                        }
                        else
                        {
                            if (interType == 1)
                            {
                                int siteEmpId = 0;
                                DAL.cache.GetGongDiEmp(mac.DeptID, info.personId, ref siteEmpId, ref idcard, ref username);
                                if (siteEmpId > 0)
                                    empid = siteEmpId.ToString();
                            }
                            else
                            {
                                EmpInfo.GetEmpByKaoqinhao(mac, info.personId, ref empid, ref kaoqinhao, ref idcard, ref username, ref isVisitor);
                            }
                            // idcard is overwritten with the ID number carried in the event,
                            // replacing whatever the employee lookup returned. The empty check and
                            // ret.idCard therefore use the event's value.
                            idcard = info.idNumber;
                            if (!string.IsNullOrEmpty(empid))
                            {
                                ret.name = username;
                                ret.idCard = idcard;
                                if (string.IsNullOrEmpty(idcard))
                                {
                                    ret.displayModColor = EnumColor.red.ToString();
                                    ret.ttsModContent = "无有效身份证号码";
                                    ret.displayModContent = "无有效身份证号码";
                                    ret.isOpenRelay = false;
                                }
                                else
                                {
                                    jkmSFZ.userName = username;
                                    jkmSFZ.userIdCard = idcard;
                                    jkmSFZ.checkTemperature = info.temperature;
                                    // Status "00" opens the relay. "01" denies with EJKM HM and
                                    // "10" denies with EJKM 红; both copy their status into ret.
                                    // Any other status, including null, falls to the check-failed
                                    // branch, which is the only one here that sets a picture.
                                    if (healthInfo.qrCodeStatus == "00")
                                    {
                                        ret.displayModColor = EnumColor.green.ToString();
                                        ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.isOpenRelay = true;
                                        EJKM = EnumJKM.LM;
                                        ret.qrCodeStatus = "00";
                                    }
                                    else if (healthInfo.qrCodeStatus == "01")//黄码
                                    {
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},黄码禁止通行", username);
                                        ret.displayModContent = "黄码禁止通行";
                                        ret.isOpenRelay = false;
                                        EJKM = EnumJKM.HM;
                                        ret.qrCodeStatus = "01";
                                    }
                                    else if (healthInfo.qrCodeStatus == "10")//红码
                                    {
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},红禁止通行", username);
                                        ret.displayModContent = "红禁止通行";
                                        ret.isOpenRelay = false;
                                        EJKM = EnumJKM.红;
                                        ret.qrCodeStatus = "10";
                                    }
                                    else
                                    {
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},健康码检验失败", username);
                                        ret.displayModContent = "健康码检验失败";
                                        ret.isOpenRelay = false;

                                    }
                                    // This record keys on the bare ID number, without the "+empid"
                                    // suffix ValidFace adds.
                                    myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                }
                            }
                            else
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "非法用户,禁止通行";
                                ret.displayModContent = "非法用户,禁止通行";
                                ret.isOpenRelay = false;
                                myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                            }
                        }
                    }
                    else
                    {
                        EventInfo_IDCardFace data = info.data;
                        EnumYzType yztype;
                        if (string.IsNullOrEmpty(info.idcardNum) && string.IsNullOrEmpty(info.personId))
                        {
                            yztype = EnumYzType.身份证;
                            idcard = data.idNumber;
                            username = data.name;
                        }
                        else
                        {
                            yztype = EnumYzType.人证识别;
                            idcard = data.idNumber;
                            username = data.name;
                        }
                        ret.name = username;
                        ret.idCard = idcard;
                        if (string.IsNullOrEmpty(data.idNumber))
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "未读取到身份证,禁止通行";
                            ret.displayModContent = "禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.身份证, yzTime, "STRANGERBABY", "陌生人", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                        }
                        else if (yztype == EnumYzType.人证识别 && info.result != 1 && data != null && !string.IsNullOrEmpty(data.idNumber))
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "人证比对失败,禁止通行";
                            ret.displayModContent = "人证比对失败,禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人证识别, yzTime, "STRANGERBABY", info.result == 2 ? "人证比对失败" : "其他", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                        }
                        else
                        {
                            jkmSFZ.userName = username;
                            jkmSFZ.userIdCard = idcard;
                            jkmSFZ.checkTemperature = info.temperature;

                            // In the card path only status "00" triggers the employee lookup.
                            // Non-green cards are judged without finding out who they belong to.
                            if (healthInfo.qrCodeStatus == "00")
                            {
                                ret.displayModColor = EnumColor.green.ToString();

                                if (interType == 1)
                                {
                                    int siteEmpId = 0;
                                    DAL.cache.GetGongDiEmpByShenFenzheng(mac.DeptID, idcard, out siteEmpId, out empid, out kaoqinhao, out username);

                                    if (siteEmpId > 0)
                                        empid = siteEmpId.ToString();
                                }
                                else
                                {
                                    EmpInfo.GetEmpByShenfenzheng(mac, data.idNumber, ref empid, ref kaoqinhao, ref kaoqinhao, ref username, ref isVisitor);
                                }
                                if (!string.IsNullOrEmpty(empid))
                                {
                                    ret.displayModColor = EnumColor.green.ToString();
                                    if (empid != "")
                                    {
                                        EJKM = EnumJKM.LM;
                                        ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.isOpenRelay = true;
                                    }
                                    else
                                    {
                                        EJKM = EnumJKM.LM;
                                        ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.isOpenRelay = true;
                                    }

                                }
                                else
                                {//商家这里 身份证就一定是绿码
                                    EJKM = EnumJKM.LM;
                                    ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.isOpenRelay = true;
                                    // Same four-part enrolment gate as ValidFace: canAddEmp, a
                                    // comparison event, interType 2 or 4, and a live image.
                                    if (canAddEmp && yztype == EnumYzType.人证识别 && (interType == 2 || interType == 4) && !string.IsNullOrEmpty(info.img))
                                    {
                                        //jdtype 0工地 1商家 2访客  只有商家身份证才能自动插入员工数据
                                        EmpInfo.AddEmpByRZ(data, info.img,mac);
                                    }
                                }
                                ret.qrCodeStatus = "00";
                            }
                            else if (healthInfo.qrCodeStatus == "01")//黄码
                            {
                                ret.displayModColor = EnumColor.yellow.ToString();
                                ret.ttsModContent = string.Format("{0},黄码禁止通行", data.name);
                                ret.displayModContent = "黄码禁止通行";
                                ret.isOpenRelay = false;
                                EJKM = EnumJKM.HM;
                                ret.qrCodeStatus = "01";
                            }
                            else if (healthInfo.qrCodeStatus == "10")//红码
                            {
                                ret.displayModColor = EnumColor.yellow.ToString();
                                ret.ttsModContent = string.Format("{0},红码禁止通行", data.name);
                                ret.displayModContent = "红码禁止通行";
                                ret.isOpenRelay = false;
                                EJKM = EnumJKM.红;
                                ret.qrCodeStatus = "10";
                            }
                            else
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = string.Format("{0},健康码检验失败", data.name);
                                ret.displayModContent = "健康码检验失败";
                                ret.isOpenRelay = false;
                            }

                            // Card records keep the "idNumber+empid" key. empid is empty when the
                            // lookup did not run or found nobody, so the key can end in a bare
                            // "+".
                            if (yztype == EnumYzType.身份证)
                            {
                                myz.AddJKM(yztype, yzTime, string.Format("{0}+{1}", data.idNumber, empid), data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, EJKM);
                            }
                            else
                            {
                                myz.AddJKM(yztype, yzTime, string.Format("{0}+{1}", data.idNumber, empid), data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, ret.isOpenRelay ? 1 : 0, EJKM);
                            }

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handles a scanned QR payload. Only text containing "FJQRJKM" is sent to a checking
        /// service: E7SM4FJM.PostQrCode for FJM, or VilidZQRCode with machine_sn for ZT. A payload
        /// containing "MZTJKM_" gets a yellow prompt; anything else, including empty data, is
        /// denied in red. Only the checked payload is recorded through myz.
        /// </summary>
        public static void ValidQRCode(LTPCache mac, JKMType JKMTType, int interType, string HRServerPhotoPath, BackInfoYf info, ref EventBackInfoJKM ret)
        {
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);
            JKM_FJM_QrCode jkmQrCode = null;
            JKM_FJM_Ret.Root retJKM = null;
            DateTime yzTime = DateTime.Now;

            // IndexOf returning 0 or more means the marker may appear anywhere in the payload, not
            // only at the start.
            if (!string.IsNullOrEmpty(info.QRdata) && info.QRdata.IndexOf("FJQRJKM") >= 0)//福建厅的健康码
            {

                jkmQrCode = new JKM_FJM_QrCode();
                jkmQrCode.checkTemperature = info.temperature;
                jkmQrCode.qrCodeContent = info.QRdata;
                if (JKMTType == JKMType.FJM)
                {
                    retJKM = E7SM4FJM.PostQrCode(jkmQrCode);
                }
                else if (JKMTType == JKMType.ZT)
                {
                    jkmQrCode.userMobile = mac.machine_sn;
                    VilidZQRCode(jkmQrCode, out retJKM);
                }
                // Same "TX" green test as the face paths, with the temperature prefix rules of
                // ValidFace. The QR path sets no name or ID number in ret.
                if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX") //绿码
                {
                    ret.displayModColor = EnumColor.green.ToString();
                    ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                    ret.isOpenRelay = true;
                    ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                    ret.qrCodeStatus = "00";
                }
                else//黄码
                {
                    if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                    {
                        ret.displayModColor = EnumColor.yellow.ToString();
                        ret.ttsModContent = "黄码禁止通行";
                        ret.displayModContent = "黄码禁止通行";
                        ret.imgBase64 = JKMImage.GetCache("huangma_1.png");
                        ret.isOpenRelay = false;
                        ret.qrCodeStatus = "01";
                    }
                    else if (!(retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX"))
                    {
                        ret.ttsModContent = "健康码检验失败";
                        ret.displayModContent = "健康码检验失败";
                        ret.isOpenRelay = false;
                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                    }

                }
                // The record has empty ID and name. It passes 0 when the relay opened and 1 when
                // it did not, ahead of the temperature, and carries no EJKM value.
                myz.Add(EnumYzType.二维码, yzTime, "", "", ret.isOpenRelay ? 0 : 1, info.temperature, ret.isOpenRelay, info.img);
            }
            else
            {
                if (!string.IsNullOrEmpty(info.QRdata) && info.QRdata.IndexOf("MZTJKM_") >= 0)//民政部的健康码
                {
                    ret.displayModColor = EnumColor.yellow.ToString();
                    ret.ttsModContent = "请用福建健康码";
                    ret.displayModContent = "请用福建健康码";
                    ret.isOpenRelay = false;
                }
                else
                {
                    ret.displayModColor = EnumColor.red.ToString();
                    ret.ttsModContent = "未读数到二维码数据";
                    ret.displayModContent = "未读数到二维码数据";
                    ret.isOpenRelay = false;
                }
            }
        }

        public static void ValidQRCode_New(LTPCache mac, int interType, string HRServerPhotoPath, BackInfoYf info, ref EventBackInfoJKM ret)
        {
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);
            JKM_FJM_QrCode jkmQrCode = null;

            HealthInfoNew healthInfo = null;
            healthInfo = info.@event?.healthInfo;
            if (healthInfo == null)
            {
                ret.displayModColor = EnumColor.red.ToString();
                ret.ttsModContent = "健康码无效";
                ret.displayModContent = "健康码无效";
                ret.isOpenRelay = false;
            }
            else
            {
                long nucleicDateTicks = 0;
                if (!string.IsNullOrWhiteSpace(healthInfo.nucleicDateTime))
                {
                    long.TryParse(healthInfo.nucleicDateTime, out nucleicDateTicks);
                }
                Model.MachineYzList modelAdd = new Model.MachineYzList();
                DateTime nucleicDate;
                if (nucleicDateTicks > 0)
                {
                    nucleicDate = Util.TicksToDateBySeconds(nucleicDateTicks / 1000);
                    healthInfo.nucleicDate = nucleicDate.ToString("yyyy-MM-dd HH:mm:00");
                    ret.nucleicDate = healthInfo.nucleicDate;
                    ret.nucleicStatus = healthInfo.nucleicStatus;
                    modelAdd.nucleicAcidTime = nucleicDate;
                }
                if (!string.IsNullOrEmpty(healthInfo.vaccinate))
                {
                    ret.vaccinate = healthInfo.vaccinate;
                }
                ret.name = healthInfo.name;
                ret.idCard = healthInfo.idCard;
                modelAdd.vaccineStatus = healthInfo.vaccinate;
                modelAdd.nucleicAcidOrgan = "";
                modelAdd.nucleicAcidTest = healthInfo.nucleicStatus;
                myz.modelAddHs = modelAdd;

                EnumJKM EJKM = EnumJKM.EJKM_NULL;
                DateTime yzTime = DateTime.Now;


                if (!string.IsNullOrEmpty(info.QRdata) && info.QRdata.IndexOf("FJQRJKM") >= 0)//福建厅的健康码
                {
                    jkmQrCode = new JKM_FJM_QrCode();
                    jkmQrCode.checkTemperature = info.temperature;
                    jkmQrCode.qrCodeContent = info.QRdata;

                    // Every non-green status is collapsed into one denial. A red status "10" is
                    // therefore reported to the caller as "01".
                    if (healthInfo.qrCodeStatus != "00")
                    {
                         ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = string.Format("{0},非绿码禁止通行", healthInfo.name);
                        ret.displayModContent = "非绿码禁止通行";
                        ret.isOpenRelay = false;
                        EJKM = EnumJKM.HM;
                        ret.qrCodeStatus = "01";
                        // Both outcomes record under 二维码 with the ID number and name from
                        // healthInfo, not from any employee lookup.
                        myz.AddJKM(EnumYzType.二维码, yzTime, healthInfo.idCard, healthInfo.name, info.temperature, ret.isOpenRelay, info.img, EJKM);
                    }
                    else
                    {
                        ret.displayModColor = EnumColor.green.ToString();
                        ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                        ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                        ret.isOpenRelay = true;
                        EJKM = EnumJKM.LM;
                        ret.qrCodeStatus = "00";
                        myz.AddJKM(EnumYzType.二维码, yzTime, healthInfo.idCard, healthInfo.name, info.temperature, ret.isOpenRelay, info.img, EJKM);
                    }

                }
                else
                {
                    // Unrecognised or empty QR data is denied without a myz record, although the
                    // nucleic fields in ret may already have been filled above.
                    ret.displayModColor = EnumColor.red.ToString();
                    ret.ttsModContent = "未读数到二维码数据";
                    ret.displayModContent = "未读数到二维码数据";
                    ret.isOpenRelay = false;
                }

            }
        }


        /// <summary>
        /// 访客脸识别处理
        /// </summary>
        public static void ValidFaceFK(LTPCache mac, JKMType JKMTType, int interType, string HRServerPhotoPath, BackInfo bakinfo, EventInfo info, ref EventBackInfoJKM ret)
        {
            // Visitor-side face handling. The face path matches ValidFace except that records key
            // on the bare ID number. In the card path the person is looked up before anything is
            // sent, so the service is asked only for known people, and an unknown card holder is
            // denied as 非法用户. When the service returns an error message with no flag, that message
            // is shown. There is no auto-enrolment.
            JKM_FJM_SFZ jkmSFZ = new JKM_FJM_SFZ();
            JKM_FJM_Ret.Root retJKM = null;
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);
            EnumJKM EJKM = EnumJKM.EJKM_NULL;
            string empid = "";
            string kaoqinhao = "";
            string idcard = "";
            string username = "";
            bool isVisitor = false;
            DateTime yzTime = DateTime.Now;
            string imagUrl = "";
            if (info.eventType == 5)
            {
                if (info.data == null)
                {//刷脸类型
                    if (info.personId == "STRANGERBABY" || string.IsNullOrEmpty(info.personId))
                    {//员工市面登记陌生人
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "访客禁止通行";
                        ret.displayModContent = "访客禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                    }
                    else
                    {
                        // Site-worker lookup for interType 1, as in ValidFace. Other modes use the
                        // kaoqinhao lookup, whose isVisitor output is not used in this method.
                        if (interType == 1)//采集工地员工
                        {
                            int siteEmpId = 0;
                            DAL.cache.GetGongDiEmp(mac.DeptID, info.personId, ref siteEmpId, ref idcard, ref username);
                            if (siteEmpId > 0)
                                empid = siteEmpId.ToString();
                        }
                        else
                        {
                            EmpInfo.GetEmpByKaoqinhao(mac, info.personId, ref empid, ref kaoqinhao, ref idcard, ref username, ref isVisitor);
                        }
                        if (!string.IsNullOrEmpty(empid))
                        {
                            ret.name = username;
                            ret.idCard = idcard;
                            if (string.IsNullOrEmpty(idcard))
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "无有效身份证号码";
                                ret.displayModContent = "无有效身份证号码";
                                ret.isOpenRelay = false;
                            }
                            else
                            {
                                jkmSFZ.userName = username;
                                jkmSFZ.userIdCard = idcard;
                                jkmSFZ.checkTemperature = info.temperature;
                                if (JKMTType == JKMType.FJM)
                                {
                                    retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                                }
                                else if (JKMTType == JKMType.ZT)
                                {
                                    jkmSFZ.userMobile = mac.machine_sn;
                                    VilidZT(jkmSFZ, out retJKM);
                                }
                                // As in ValidFace, the attendance record is written before the
                                // answer is examined, so yellow and failed checks still create
                                // one.
                                KqJLUpload.AddJL(mac, info.personId, info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX") //绿码
                                {
                                    ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                    ret.displayModColor = EnumColor.green.ToString();
                                    ret.ttsModContent = string.Format("{0},绿码请通行", string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度"));
                                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.isOpenRelay = true;
                                    EJKM = EnumJKM.LM;
                                    ret.qrCodeStatus = "00";
                                    myz.AddJKM(EnumYzType.人脸识别, yzTime,idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                }
                                else//黄码
                                {
                                    if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                                    {
                                        ret.imgBase64 = JKMImage.GetCache("huangma_1.png");
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},黄码禁止通行", username);
                                        ret.displayModContent = "黄码禁止通行";
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.isOpenRelay = false;
                                        EJKM = EnumJKM.HM;
                                        ret.qrCodeStatus = "01";
                                    }
                                    else if (!(retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX"))
                                    {
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},健康码检验失败", username);
                                        ret.displayModContent = "健康码检验失败";
                                        ret.isOpenRelay = false;
                                    }
                                    myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                }
                            }
                        }
                        else
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "非法用户,禁止通行";
                            ret.displayModContent = "非法用户,禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                        }
                    }
                }
                else
                {
                    EventInfo_IDCardFace data = info.data;
                    EnumYzType yztype;
                    if (string.IsNullOrEmpty(info.idcardNum) && string.IsNullOrEmpty(info.personId))
                    {
                        yztype = EnumYzType.身份证;
                        idcard = data.idNumber;
                        username = data.name;
                    }
                    else
                    {
                        yztype = EnumYzType.人证识别;
                        idcard = data.idNumber;
                        username = data.name;
                    }
                    ret.name = username;
                    ret.idCard = idcard;
                    if (string.IsNullOrEmpty(data.idNumber))
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "未读取到身份证,禁止通行";
                        ret.displayModContent = "禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.身份证, yzTime, "STRANGERBABY", "陌生人", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                    }
                    else if (yztype == EnumYzType.人证识别 && info.result != 1 && data != null && !string.IsNullOrEmpty(data.idNumber))
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "人证比对失败,禁止通行";
                        ret.displayModContent = "人证比对失败,禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.人证识别, yzTime, "STRANGERBABY", info.result == 2 ? "人证比对失败" : "其他", info.temperature, ret.isOpenRelay,info.data.photoPathBase64, info.img, 0);
                    }
                    else
                    {
                        jkmSFZ.userName = username;
                        jkmSFZ.userIdCard = idcard;
                        jkmSFZ.checkTemperature = info.temperature;
                        // The green colour is set before the lookup. Each later branch writes its
                        // own colour, so this value is what the caller sees only on the green
                        // path.
                        ret.displayModColor = EnumColor.green.ToString();

                        if (interType == 1)
                        {
                            int siteEmpId = 0;
                            DAL.cache.GetGongDiEmpByShenFenzheng(mac.DeptID, idcard, out siteEmpId, out empid, out kaoqinhao, out username);

                            if (siteEmpId > 0)
                                empid = siteEmpId.ToString();
                        }
                        else
                        {
                            EmpInfo.GetEmpByShenfenzheng(mac, data.idNumber, ref empid, ref kaoqinhao, ref kaoqinhao, ref username, ref isVisitor);
                        }
                        // The service request is made only for a found person. An unknown card
                        // holder costs no external call.
                        if (!string.IsNullOrEmpty(empid))
                        {
                            if (JKMTType == JKMType.FJM)
                            {
                                retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                            }
                            else if (JKMTType == JKMType.ZT)
                            {
                                jkmSFZ.userMobile = mac.machine_sn;
                                VilidZT(jkmSFZ, out retJKM);
                            }
                            // Green for a known person: attendance is written with the card photo
                            // for card-only reads or the live image for comparisons.
                            // int.Parse(empid) throws on a non-numeric id.
                            if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX")
                            {
                                ret.displayModColor = EnumColor.green.ToString();
                                if (empid != "")
                                {
                                    KqJLUpload.AddJL(mac, int.Parse(empid), idcard, username, kaoqinhao, yztype == EnumYzType.身份证 ? info.data.photoPathBase64 : info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                    EJKM = EnumJKM.LM;
                                    ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.isOpenRelay = true;
                                    ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                }
                                else
                                {
                                    EJKM = EnumJKM.LM;
                                    ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.isOpenRelay = true;
                                    ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                }
                            }
                            else
                            {
                                if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                                {
                                    ret.displayModColor = EnumColor.yellow.ToString();
                                    // A non-"TX" answer whose Data has an empty CheckFlag and
                                    // whose Error.Msg is non-empty shows and speaks that message
                                    // instead of the yellow text. A Data with CheckFlag "X" uses
                                    // the usual "黄码禁止通行" wording.
                                    if (retJKM.Response.Data != null && string.IsNullOrEmpty(retJKM.Response.Data.CheckFlag) && retJKM.Response.Error != null && !string.IsNullOrEmpty(retJKM.Response.Error.Msg))
                                    {
                                        ret.ttsModContent = retJKM.Response.Error.Msg;
                                        ret.displayModContent = retJKM.Response.Error.Msg;
                                    }
                                    else
                                    {
                                        ret.ttsModContent = string.Format("{0},黄码禁止通行", data.name);
                                        ret.displayModContent = "黄码禁止通行";
                                    }
                                    ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                    ret.isOpenRelay = false;
                                    EJKM = EnumJKM.HM;
                                    ret.qrCodeStatus = "01";
                                }
                                else
                                {
                                    ret.displayModColor = EnumColor.red.ToString();
                                    ret.ttsModContent = string.Format("{0},健康码检验失败", data.name);
                                    ret.displayModContent = "健康码检验失败";
                                    ret.isOpenRelay = false;
                                }
                            }
                            // Every outcome for a found person ends with qrCodeStatus "00" unless
                            // EJKM is HM. A failed check with retJKM null is therefore reported as
                            // "00" with the relay closed.
                            if (EJKM != EnumJKM.HM) ret.qrCodeStatus = "00";
                        }
                        else
                        {
                            // An unknown card holder gets EJKM LM and qrCodeStatus "00" with the
                            // relay closed. The person is recorded here as a 人脸识别 stranger and
                            // again by the AddJKM below, so this case produces two records.
                            EJKM = EnumJKM.LM;
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "非法用户,禁止通行";
                            ret.displayModContent = "非法用户,禁止通行";
                            ret.isOpenRelay = false;
                            ret.qrCodeStatus = "00";
                            myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                        }

                        // Card records key on data.idNumber alone. Comparisons also pass the live
                        // image and 1 or 0 for the relay state.
                        if (yztype == EnumYzType.身份证)
                        {
                            myz.AddJKM(yztype, yzTime, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, EJKM);
                        }
                        else
                        {
                            myz.AddJKM(yztype, yzTime, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, ret.isOpenRelay ? 1 : 0, EJKM);
                        }

                    }
                }


            }
        }

        /// <summary>
        /// Visitor variant that reads healthInfo from the info parameter, not from bakinfo, which
        /// is unused. It shares the nucleic handling of the other _New methods but stores the date
        /// without seconds. Any qrCodeStatus other than "00" denies with the "非绿码" text. A card
        /// read counts as card-only when info.name is empty and personId is exactly "IDCARD".
        /// </summary>
        public static void ValidFaceFK_New(LTPCache mac,int interType, string HRServerPhotoPath, BackInfo bakinfo, EventInfo info, ref EventBackInfoJKM ret)
        {
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);

            HealthInfoNew healthInfo = null;
            healthInfo = info.healthInfo;
            if (healthInfo == null)
            {
                ret.displayModColor = EnumColor.red.ToString();
                ret.ttsModContent = "健康码无效";
                ret.displayModContent = "健康码无效";
                ret.isOpenRelay = false;
            }
            else
            {
                long nucleicDateTicks = 0;
                if (!string.IsNullOrWhiteSpace(healthInfo.nucleicDateTime))
                {
                    long.TryParse(healthInfo.nucleicDateTime, out nucleicDateTicks);
                }
                Model.MachineYzList modelAdd = new Model.MachineYzList();
                DateTime nucleicDate;
                if (nucleicDateTicks > 0)
                {
                    nucleicDate = Util.TicksToDateBySeconds(nucleicDateTicks / 1000);
                    // This format has no seconds part, so ret.nucleicDate here is shorter than the
                    // "yyyy-MM-dd HH:mm:00" text stored by ValidFace_New and ValidQRCode_New.
                    healthInfo.nucleicDate = nucleicDate.ToString("yyyy-MM-dd HH:mm");
                    ret.nucleicDate = healthInfo.nucleicDate;
                    ret.nucleicStatus = healthInfo.nucleicStatus;
                    modelAdd.nucleicAcidTime = nucleicDate;
                }
                if (!string.IsNullOrEmpty(healthInfo.vaccinate))
                {
                    ret.vaccinate = healthInfo.vaccinate;
                }
                ret.name = healthInfo.name;
                ret.idCard = healthInfo.idCard;
                modelAdd.vaccineStatus = healthInfo.vaccinate;
                modelAdd.nucleicAcidOrgan = "";
                modelAdd.nucleicAcidTest = healthInfo.nucleicStatus;
                myz.modelAddHs = modelAdd;

                EnumJKM EJKM = EnumJKM.EJKM_NULL;
                string empid = "";
                string kaoqinhao = "";
                string idcard = "";
                string username = "";
                bool isVisitor = false;
                DateTime yzTime = DateTime.Now;
                string imagUrl = "";



                if (info.eventType == 5)
                {
                    if (info.data == null)
                    {//刷脸类型
                        if (info.personId == "STRANGERBABY" || string.IsNullOrEmpty(info.personId))
                        {//员工市面登记陌生人
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "访客禁止通行";
                            ret.displayModContent = "访客禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                        }
                        else
                        {
                            if (interType == 1)//采集工地员工
                            {
                                int siteEmpId = 0;
                                DAL.cache.GetGongDiEmp(mac.DeptID, info.personId, ref siteEmpId, ref idcard, ref username);
                                if (siteEmpId > 0)
                                    empid = siteEmpId.ToString();
                            }
                            else
                            {
                                EmpInfo.GetEmpByKaoqinhao(mac, info.personId, ref empid, ref kaoqinhao, ref idcard, ref username, ref isVisitor);
                            }
                            if (!string.IsNullOrEmpty(empid))
                            {
                                ret.name = username;
                                ret.idCard = idcard;
                                if (string.IsNullOrEmpty(idcard))
                                {
                                    ret.displayModColor = EnumColor.red.ToString();
                                    ret.ttsModContent = "无有效身份证号码";
                                    ret.displayModContent = "无有效身份证号码";
                                    ret.isOpenRelay = false;
                                }
                                else
                                {
                                    // Attendance is written before the status is checked, so a
                                    // known face with a non-green status still gets an attendance
                                    // record.
                                    KqJLUpload.AddJL(mac, info.personId, info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                    // "01", "10", empty and null statuses all take this denial and
                                    // are reported as "01" with EJKM HM.
                                    if (healthInfo.qrCodeStatus != "00")
                                    {
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},非绿码禁止通行", username);
                                        ret.displayModContent = "非绿码禁止通行";
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.isOpenRelay = false;
                                        EJKM = EnumJKM.HM;
                                        ret.qrCodeStatus = "01";
                                        myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                    }
                                    else
                                    {
                                        ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                        ret.displayModColor = EnumColor.green.ToString();
                                        ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.isOpenRelay = true;
                                        EJKM = EnumJKM.LM;
                                        ret.qrCodeStatus = "00";
                                        myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                    }
                                }
                            }
                            else
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "非法用户,禁止通行";
                                ret.displayModContent = "非法用户,禁止通行";
                                ret.isOpenRelay = false;
                                myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                            }
                        }
                    }
                    else
                    {
                        EventInfo_IDCardFace data = info.data;
                        EnumYzType yztype;
                        // Unlike the other card paths, card-only mode here depends on an empty
                        // info.name together with personId "IDCARD". An event with idcardNum set
                        // but personId "IDCARD" and no name is still treated as card-only.
                        if (string.IsNullOrEmpty(info.name) && info.personId == "IDCARD")
                        {
                            yztype = EnumYzType.身份证;
                            idcard = data.idNumber;
                            username = data.name;
                        }
                        else
                        {
                            yztype = EnumYzType.人证识别;
                            idcard = data.idNumber;
                            username = data.name;
                        }
                        ret.name = username;
                        ret.idCard = idcard;
                        if (string.IsNullOrEmpty(data.idNumber))
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "未读取到身份证,禁止通行";
                            ret.displayModContent = "禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.身份证, yzTime, "STRANGERBABY", "陌生人", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                        }
                        else if (yztype == EnumYzType.人证识别 && info.result != 1 && data != null && !string.IsNullOrEmpty(data.idNumber))
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "人证比对失败,禁止通行";
                            ret.displayModContent = "人证比对失败,禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人证识别, yzTime, "STRANGERBABY", info.result == 2 ? "人证比对失败" : "其他", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                        }
                        else
                        {
                            ret.displayModColor = EnumColor.green.ToString();

                            if (interType == 1)
                            {
                                int siteEmpId = 0;
                                DAL.cache.GetGongDiEmpByShenFenzheng(mac.DeptID, idcard, out siteEmpId, out empid, out kaoqinhao, out username);

                                if (siteEmpId > 0)
                                    empid = siteEmpId.ToString();
                            }
                            else
                            {
                                EmpInfo.GetEmpByShenfenzheng(mac, data.idNumber, ref empid, ref kaoqinhao, ref kaoqinhao, ref username, ref isVisitor);
                            }
                            if (!string.IsNullOrEmpty(empid))
                            {
                                // A denied known person is recorded here as 人脸识别 and recorded
                                // again after this block under yztype, giving two records for one
                                // event.
                                if (healthInfo.qrCodeStatus != "00")
                                {
                                    ret.displayModColor = EnumColor.red.ToString();
                                    ret.ttsModContent = string.Format("{0},非绿码禁止通行", username);
                                    ret.displayModContent = "非绿码禁止通行";
                                    ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                    ret.isOpenRelay = false;
                                    EJKM = EnumJKM.HM;
                                    ret.qrCodeStatus = "01";
                                    myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                }
                                else
                                {
                                    ret.qrCodeStatus = "00";
                                    ret.displayModColor = EnumColor.green.ToString();
                                    if (empid != "")
                                    {
                                        // On a green status, attendance is written with the card
                                        // photo for card-only reads or the live image for
                                        // comparisons. int.Parse(empid) throws if empid is not
                                        // numeric.
                                        KqJLUpload.AddJL(mac, int.Parse(empid), idcard, username, kaoqinhao, yztype == EnumYzType.身份证 ? info.data.photoPathBase64 : info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                        EJKM = EnumJKM.LM;
                                        ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.isOpenRelay = true;
                                        ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                    }
                                    else
                                    {
                                        EJKM = EnumJKM.LM;
                                        ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.isOpenRelay = true;
                                        ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                    }
                                }

                            }
                            else
                            {
                                // Same as ValidFaceFK: an unknown card holder gets EJKM LM and
                                // status "00" with the relay closed. The person is recorded as a
                                // stranger and then again by the trailing AddJKM.
                                EJKM = EnumJKM.LM;
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "非法用户,禁止通行";
                                ret.displayModContent = "非法用户,禁止通行";
                                ret.isOpenRelay = false;
                                ret.qrCodeStatus = "00";
                                myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                            }

                            if (yztype == EnumYzType.身份证)
                            {
                                myz.AddJKM(yztype, yzTime, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, EJKM);
                            }
                            else
                            {
                                myz.AddJKM(yztype, yzTime, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, ret.isOpenRelay ? 1 : 0, EJKM);
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// 访客使用数据筛选
        /// </summary>
        public static void ValidFaceFKHL(LTPCache mac, JKMType JKMTType, int interType, string HRServerPhotoPath, BackInfo bakinfo, EventInfo info,string body, ref EventBackInfoJKM ret)
        {
            // Visitor filtering. The face path follows ValidFaceFK but fills ret.name and the
            // ret.idCard copy only once an ID number exists, and logs the raw body for unknown
            // faces. The card path sends to the service first. On a pass it looks for an employee,
            // then, outside site mode, for a visitor through DAL.HL.FKJKM.GetFkInfo, and opens for
            // either. body is used only in log text.
            JKM_FJM_SFZ jkmSFZ = new JKM_FJM_SFZ();
            JKM_FJM_Ret.Root retJKM = null;
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);
            EnumJKM EJKM = EnumJKM.EJKM_NULL;
            string empid = "";
            string kaoqinhao = "";
            string idcard = "";
            string username = "";
            bool isVisitor = false;
            DateTime yzTime = DateTime.Now;
            string imagUrl = "";
            if (info.eventType == 5)
            {
                if (info.data == null)
                {//刷脸类型
                    if (info.personId == "STRANGERBABY" || string.IsNullOrEmpty(info.personId))
                    {//员工市面登记陌生人
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "访客禁止通行";
                        ret.displayModContent = "访客禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                    }
                    else
                    {
                        if (interType == 1)//采集工地员工
                        {
                            int siteEmpId = 0;
                            DAL.cache.GetGongDiEmp(mac.DeptID, info.personId, ref siteEmpId, ref idcard, ref username);
                            if (siteEmpId > 0)
                                empid = siteEmpId.ToString();
                        }
                        else
                        {
                            EmpInfo.GetEmpByKaoqinhao(mac, info.personId, ref empid, ref kaoqinhao, ref idcard, ref username, ref isVisitor);
                        }
                        if (!string.IsNullOrEmpty(empid))
                        {
                            
                            if (string.IsNullOrEmpty(idcard))
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "无有效身份证号码";
                                ret.displayModContent = "无有效身份证号码";
                                ret.isOpenRelay = false;
                            }
                            else
                            {
                                ret.name = username;
                                // Only the copy in ret goes through ReplaceWithSpecialChar with
                                // "*": arguments 7 and 3 for a 15-character number, 9 and 3 for 18
                                // or more. A length of 16 or 17 leaves ret.idCard unset. The
                                // unaltered idcard still goes to the service and the records.
                                if (idcard.Length == 15)
                                {
                                    ret.idCard = DBUtility.Util.ReplaceWithSpecialChar(idcard, 7, 3, "*");

                                }
                                else if (idcard.Length >= 18)
                                {
                                    ret.idCard = DBUtility.Util.ReplaceWithSpecialChar(idcard, 9, 3, "*");
                                }
                                jkmSFZ.userName = username;
                                jkmSFZ.userIdCard = idcard;
                                jkmSFZ.checkTemperature = info.temperature;
                                if (JKMTType == JKMType.FJM)
                                {
                                    retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                                }
                                else if (JKMTType == JKMType.ZT)
                                {
                                    jkmSFZ.userMobile = mac.machine_sn;
                                    VilidZT(jkmSFZ, out retJKM);
                                }


                                KqJLUpload.AddJL(mac, info.personId, info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX") //绿码
                                {
                                    ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                    ret.displayModColor = EnumColor.green.ToString();
                                    ret.ttsModContent = string.Format("{0},绿码请通行", string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度"));
                                    ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                    ret.isOpenRelay = true;
                                    EJKM = EnumJKM.LM;
                                    ret.qrCodeStatus = "00";
                                    myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                }
                                else//黄码
                                {
                                    if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                                    {
                                        ret.imgBase64 = JKMImage.GetCache("huangma_1.png");
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},黄码禁止通行", username);
                                        ret.displayModContent = "黄码禁止通行";
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.isOpenRelay = false;
                                        EJKM = EnumJKM.HM;
                                        ret.qrCodeStatus = "01";
                                    }
                                    else if (!(retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX"))
                                    {
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},健康码检验失败", username);
                                        ret.displayModContent = "健康码检验失败";
                                        ret.isOpenRelay = false;
                                    }
                                    myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);

                                }
                            }
                        }
                        else
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "非法用户,禁止通行";
                            ret.displayModContent = "非法用户,禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                            // Unknown faces are logged with the device's machine_sn and the full
                            // request body, in addition to the stranger record.
                            LogManage.WriteLog11(Model.AccessLog.AllLogType.健康码日志.ToString(), string.Format("非法用户,禁止通行-callbackHealthFJM-{0}:{1}", mac.machine_sn,body));
                        }
                    }
                }
                else
                {
                    EventInfo_IDCardFace data = info.data;
                    EnumYzType yztype;
                    if (string.IsNullOrEmpty(info.idcardNum) && string.IsNullOrEmpty(info.personId))
                    {
                        yztype = EnumYzType.身份证;
                        idcard = data.idNumber;
                        username = data.name;
                    }
                    else
                    {
                        yztype = EnumYzType.人证识别;
                        idcard = data.idNumber;
                        username = data.name;
                    }
                    ret.name = username;
                    // The null-conditional length checks skip the ret.idCard copy when idcard is
                    // null, instead of throwing. A null ID number is then denied by the
                    // IsNullOrEmpty check below.
                    if (idcard?.Length == 15)
                    {
                        ret.idCard = DBUtility.Util.ReplaceWithSpecialChar(idcard, 7, 3, "*");

                    }
                    else if (idcard?.Length >= 18)
                    {
                        ret.idCard = DBUtility.Util.ReplaceWithSpecialChar(idcard, 9, 3, "*");
                    }

                    if (string.IsNullOrEmpty(data.idNumber))
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "未读取到身份证,禁止通行";
                        ret.displayModContent = "禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.身份证, yzTime, "STRANGERBABY", "陌生人", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                    }
                    else if (yztype == EnumYzType.人证识别 && info.result != 1 && data != null && !string.IsNullOrEmpty(data.idNumber))
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "人证比对失败,禁止通行";
                        ret.displayModContent = "人证比对失败,禁止通行";
                        ret.isOpenRelay = false;
                        myz.Add(EnumYzType.人证识别, yzTime, "STRANGERBABY", info.result == 2 ? "人证比对失败" : "其他", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                    }
                    else
                    {
                        jkmSFZ.userName = username;
                        jkmSFZ.userIdCard = idcard;
                        jkmSFZ.checkTemperature = info.temperature;
                        if (JKMTType == JKMType.FJM)
                        {
                            retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                        }
                        else if (JKMTType == JKMType.ZT)
                        {
                            jkmSFZ.userMobile = mac.machine_sn;
                            VilidZT(jkmSFZ, out retJKM);
                        }
                        if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX")
                        {
                            ret.displayModColor = EnumColor.green.ToString();

                            // Stays 0 unless the visitor lookup finds a match. The branches below
                            // use it to tell a visitor from a stranger.
                            int fkId = 0;
                            if (interType == 1)
                            {
                                int siteEmpId = 0;
                                DAL.cache.GetGongDiEmpByShenFenzheng(mac.DeptID, idcard, out siteEmpId, out empid, out kaoqinhao, out username);
                                if (siteEmpId > 0)
                                    empid = siteEmpId.ToString();

                            }
                            else
                            {
                                EmpInfo.GetEmpByShenfenzheng(mac, data.idNumber, ref empid, ref kaoqinhao, ref kaoqinhao, ref username, ref isVisitor);

                                //说明不在员工列表之间查看1遍历访客列表
                                if (string.IsNullOrEmpty(empid))
                                {
                                    DAL.HL.FKJKM.GetFkInfo(data.idNumber, out fkId, out username);
                                    if (fkId > 0)
                                    {
                                        isVisitor = true;
                                    }
                                }
                            }
                            // An employee takes priority and gets an attendance record. A visitor
                            // passes with the "访客" wording and no attendance record. Anyone else
                            // is denied as a stranger with EJKM still EJKM_NULL.
                            if (!string.IsNullOrEmpty(empid))
                            {
                                ret.displayModColor = EnumColor.green.ToString();
                                KqJLUpload.AddJL(mac, int.Parse(empid), idcard, username, kaoqinhao, yztype == EnumYzType.身份证 ? info.data.photoPathBase64 : info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                EJKM = EnumJKM.LM;
                                ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                ret.isOpenRelay = true;
                                ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                            }
                            else if (fkId > 0)
                            {
                                EJKM = EnumJKM.LM;
                                ret.ttsModContent = string.Format("{0},访客绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                ret.displayModContent = string.Format("{0}访客绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                ret.isOpenRelay = true;
                                ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                            }
                            else
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "陌生人禁止进出";
                                ret.displayModContent = "陌生人禁止进出";
                                ret.isOpenRelay = false;
                            }
                            // Set for every result that followed a "TX" answer, including the
                            // stranger denial just above.
                            ret.qrCodeStatus = "00";
                        }
                        else
                        {
                            if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                            {
                                ret.displayModColor = EnumColor.yellow.ToString();
                                // username here is still the card name, because the lookups that
                                // could change it run only after a "TX" answer.
                                ret.ttsModContent = string.Format("{0},黄码禁止通行", username);
                                ret.displayModContent = "黄码禁止通行";
                                ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                ret.isOpenRelay = false;
                                EJKM = EnumJKM.HM;
                                ret.qrCodeStatus = "01";
                            }
                            else if (!(retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX"))
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = string.Format("{0},健康码检验失败", username);
                                ret.displayModContent = "健康码检验失败";
                                ret.isOpenRelay = false;
                            }
                        }
                        // Every card event that got past the ID-number and comparison checks ends
                        // with exactly one AddJKM record. Records key on the bare ID number.
                        if (yztype == EnumYzType.身份证)
                        {
                            myz.AddJKM(yztype, yzTime, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, EJKM);
                        }
                        else
                        {
                            myz.AddJKM(yztype, yzTime, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, ret.isOpenRelay ? 1 : 0, EJKM);
                        }
                    }
                }


            }
        }

        /// <summary>
        /// 访客使用数据筛选-实验室专用
        /// </summary>
        public static void ValidFaceFKHL_BS(LTPCache mac, JKMType JKMTType, int interType, string HRServerPhotoPath, BackInfo bakinfo, EventInfo info, string body, ref EventBackInfoJKM ret)
        {
            // Visitor gate with time, plant-area and approval rules. The face path makes no
            // external call and writes no myz record: enrolled non-visitors pass straight away,
            // and strangers are asked to swipe an ID card. The card path is allowed from 07:00 to
            // 21:00 only. It stores the visitor detail, asks the service, then requires the
            // device's area to contain "厂区", fk access on the device, a valid and approved visitor
            // entry for the same area, and an issued card. Each rejection after the window check
            // returns early and skips the closing record.
            JKM_FJM_SFZ jkmSFZ = new JKM_FJM_SFZ();
            JKM_FJM_Ret.Root retJKM = null;
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);
            EnumJKM EJKM = EnumJKM.EJKM_NULL;
            string empid = "";
            string kaoqinhao = "";
            string idcard = "";
            string username = "";
            string auditState = "";
            string fkState = "";
            bool isVisitor = false;
            bool isAuth = false;
            // One timestamp feeds the time window, the visitor lookup, the visitor in-out record
            // and the myz records, so they all agree on the moment of passage.
            DateTime dtAcc = DateTime.Now;

            // Built from today's date text plus a fixed time and parsed back with DateTime.Parse.
            // A swipe at 06:59 is outside the window, exactly 21:00:00 is inside, and 21:00:01 is
            // outside. The window is checked only in the card path.
            DateTime dtStart = DateTime.Parse(dtAcc.ToString("yyyy-MM-dd") + " 07:00");
            DateTime dtEnd = DateTime.Parse(dtAcc.ToString("yyyy-MM-dd")+" 21:00");

            string imagUrl = "";
            string fkAreaName = "";
            if (info.eventType == 5)
            {
                if (info.data == null)
                {//刷脸类型
                    if (info.personId == "STRANGERBABY" || string.IsNullOrEmpty(info.personId))
                    {//员工市面登记陌生人
                        ret.displayModColor = EnumColor.red.ToString();
                        // Unmatched faces are turned away with a request to use the ID card.
                        // Nothing is recorded or logged for them.
                        ret.ttsModContent = "访客请刷身份证";
                        ret.displayModContent = "访客请刷身份证";
                        ret.isOpenRelay = false;
                    }
                    else
                    {
                        if (interType == 1)//采集工地员工
                        {
                            int siteEmpId = 0;
                            DAL.cache.GetGongDiEmp(mac.DeptID, info.personId, ref siteEmpId, ref idcard, ref username);
                            if (siteEmpId > 0)
                                empid = siteEmpId.ToString();
                        }
                        else
                        {
                            EmpInfo.GetEmpByKaoqinhao(mac, info.personId, ref empid, ref kaoqinhao, ref idcard, ref username, ref isVisitor);
                        }
                        // A person the kaoqinhao lookup marks as a visitor is refused with
                        // "内部人员通道" and the method returns. This runs before the employee check. In
                        // site mode isVisitor is never set, so this branch does not apply.
                        if (isVisitor)
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "内部人员通道";
                            ret.displayModContent = "内部人员通道";
                            ret.isOpenRelay = false;
                            return;
                        }
                        if (!string.IsNullOrEmpty(empid))
                        {
                            ret.name = username;
                            // idcard itself is replaced by the ReplaceWithSpecialChar output, so
                            // the request object below receives that altered value, not the stored
                            // number.
                            if (idcard.Length == 15)
                            {
                                idcard = DBUtility.Util.ReplaceWithSpecialChar(idcard, 7, 3, "*");
                                ret.idCard = idcard;

                            }
                            else if (idcard.Length >= 18)
                            {
                                idcard = DBUtility.Util.ReplaceWithSpecialChar(idcard, 9, 3, "*");
                                ret.idCard = idcard;
                            }
                            jkmSFZ.userName = username;
                            jkmSFZ.userIdCard = idcard;
                            jkmSFZ.checkTemperature = info.temperature;
                            // Known faces pass with an attendance record only. There is no
                            // external check and no myz record in this path.
                            KqJLUpload.AddJL(mac, info.personId, info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);

                            ret.displayModColor = EnumColor.green.ToString();
                            ret.ttsModContent = string.Format("{0},请通行", username);
                            ret.displayModContent = string.Format("{0}请通行", username);
                            ret.isOpenRelay = true;
                            EJKM = EnumJKM.LM;
                            ret.qrCodeStatus = "00";
                        }
                        else
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "非法用户,禁止通行";
                            ret.displayModContent = "非法用户,禁止通行";
                            ret.isOpenRelay = false;
                            // An unknown face is logged with machine_sn and the raw body; no myz
                            // record is written.
                            LogManage.WriteLog11(Model.AccessLog.AllLogType.健康码日志.ToString(), string.Format("非法用户,禁止通行-callbackHealthFJM-{0}:{1}", mac.machine_sn, body));
                        }

                    }
                }
                else
                {
                    //时间限制
                    if (dtAcc < dtStart || dtAcc > dtEnd)
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "该时段禁止通行";
                        ret.displayModContent = "该时段禁止通行";
                        ret.isOpenRelay = false;
                        return;
                    }
                    //人脸记录时，同一个人刷两次。第一次成功，第二次返回的身份证号少一位，导致查询不到信息，查询出错！脸部照片可能会调用误传！
                    if (info != null && info.data != null && info.data.idNumber != null && info.data.idNumber.Length > 18)
                    {
                        // Keeps the first 18 characters, so a 19-character value loses its last
                        // character. The cut is made on info.data itself, so every later use of
                        // data.idNumber sees the shortened value.
                        info.data.idNumber = info.data.idNumber.Substring(0, 18);
                    }
                    EventInfo_IDCardFace data = info.data;
                    EnumYzType yztype;
                    if (string.IsNullOrEmpty(info.idcardNum) && string.IsNullOrEmpty(info.personId))
                    {
                        yztype = EnumYzType.身份证;
                        idcard = data.idNumber;
                        username = data.name;
                    }
                    else
                    {
                        yztype = EnumYzType.人证识别;
                        idcard = data.idNumber;
                        username = data.name;
                    }
                    ret.name = username;
                    
                    // These two denials write no myz record, unlike the same checks in the other
                    // methods.
                    if (string.IsNullOrEmpty(data.idNumber))
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "未读取到身份证,禁止通行";
                        ret.displayModContent = "禁止通行";
                        ret.isOpenRelay = false;
                    }
                    else if (yztype == EnumYzType.人证识别 && info.result != 1 && data != null && !string.IsNullOrEmpty(data.idNumber))
                    {
                        ret.displayModColor = EnumColor.red.ToString();
                        ret.ttsModContent = "人证比对失败,禁止通行";
                        ret.displayModContent = "人证比对失败,禁止通行";
                        ret.isOpenRelay = false;
                    }
                    else
                    {
                        jkmSFZ.userName = username;
                        jkmSFZ.userIdCard = idcard;
                        jkmSFZ.checkTemperature = info.temperature;

                        //访客记录
                        if (!string.IsNullOrWhiteSpace(data.photoPathBase64))
                            FKUserDetail.WriteData(bakinfo.ip, data.idNumber, data.name, data.photoPath, data.photoPathBase64, mac.DBName, mac);
                        else if (!string.IsNullOrWhiteSpace(data.photoPath))
                            FKUserDetail.WriteData(bakinfo.ip, data.idNumber, data.name, data.photoPath, "", mac.DBName, mac);

                        if (JKMTType == JKMType.FJM)
                        {
                            retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                        }
                        else if (JKMTType == JKMType.ZT)
                        {
                            jkmSFZ.userMobile = mac.machine_sn;
                            VilidZT(jkmSFZ, out retJKM);
                        }
                        
                       
                        if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX")
                        {
                            ret.displayModColor = EnumColor.green.ToString();

                            int fkId = 0;

                            //访客权限排除
                            string machineAreaName = DAL.HL.FKJKM.GetAreaNameParent(mac.machine_sn);
                            // Only a device whose parent area name contains "厂区" may admit anyone
                            // by card. Other devices deny and return, so no myz record is written.
                            if (machineAreaName.IndexOf("厂区") < 0)
                            {
                                EJKM = EnumJKM.LM;
                                ret.ttsModContent = "设备不在厂区下面";
                                ret.displayModContent = "设备不在厂区下面";
                                ret.isOpenRelay = false;
                                return;
                            }

                            // A single lookup returns the visitor id, name, kaoqinhao, empid,
                            // audit state, card-issued flag, the visitor's area and the entry
                            // state. It keys on time, name, ID number and the device's area. An
                            // fkId of 0 means no usable visitor entry.
                            DAL.HL.FKJKM.GetFkInfo_BS(dtAcc, data.name, data.idNumber, machineAreaName, out fkId, out username, out kaoqinhao, out empid, out auditState, out isAuth, out fkAreaName, out fkState);

                            if (fkId > 0)
                            {
                                isVisitor = true;
                                //设备登记的禁止访客进入
                                if (mac.EnableFk != "1")
                                {
                                    EJKM = EnumJKM.LM;
                                    ret.ttsModContent = "员工通道访客禁止通行";
                                    ret.displayModContent = "员工通道访客禁止通行";
                                    ret.isOpenRelay = false;
                                    return;
                                }
                                //券失效
                                if (fkState != "1")
                                {
                                    EJKM = EnumJKM.LM;
                                    ret.ttsModContent = "访客记录已失效";
                                    ret.displayModContent = "访客记录已失效";
                                    ret.isOpenRelay = false;
                                    return;
                                }
                                // Both area names must be non-empty and identical. A visitor
                                // registered for another area, or a device with no area, falls to
                                // "无权限进出该厂区".
                                if (machineAreaName != "" && fkAreaName != "" && machineAreaName == fkAreaName)
                                {
                                    // Approval state must be "1" and the visitor card must have
                                    // been issued, checked in that order. Each failure returns
                                    // without opening the relay.
                                    if (auditState != "1")
                                    {
                                        EJKM = EnumJKM.LM;
                                        ret.ttsModContent = "访客未审核禁止通行";
                                        ret.displayModContent = "访客未审核通过";
                                        ret.isOpenRelay = false;
                                        return;
                                    }
                                    if (!isAuth)
                                    {
                                        EJKM = EnumJKM.LM;
                                        ret.ttsModContent = "未发放访客卡禁止通行";
                                        ret.displayModContent = "请到保安处进行访客确认";
                                        ret.isOpenRelay = false;
                                        return;
                                    }
                                    EJKM = EnumJKM.LM;
                                    ret.ttsModContent = string.Format("{0},请通行", username);
                                    ret.displayModContent = string.Format("{0}请通行", username);
                                    ret.isOpenRelay = true;

                                    //添加人员记录:人员类型，临时人员，访客
                                    Model.FKEmpInOut access = new Model.FKEmpInOut();
                                    access.EmpID = fkId;
                                    access.Checktime = dtAcc;
                                    access.Kaoqinhao = kaoqinhao;
                                    access.inout = mac.inout;
                                    access.MachineID = mac.ID;
                                    // EveryDay is the eight-digit year-month-day number of dtAcc.
                                    // An empty temperature stores 0; any other text goes through
                                    // decimal.Parse, which throws on non-numeric input.
                                    access.EveryDay = int.Parse(dtAcc.ToString("yyyyMMdd"));
                                    access.Kaoqinhao = kaoqinhao;
                                    access.addtime = DateTime.Now;
                                    access.temperature = string.IsNullOrEmpty(info.temperature) ? 0 : decimal.Parse(info.temperature);
                                    access.JKM = (int)EJKM;
                                    // The visitor in-out record receives the card photo for
                                    // card-only reads and the live image for comparisons, plus the
                                    // possibly truncated ID number.
                                    FKEmpInOut.AddJL(mac, access, idcard, username, yztype == EnumYzType.身份证 ? info.data.photoPathBase64 : info.img, interType.ToString(), HRServerPhotoPath);
                                }
                                else
                                {
                                    ret.displayModColor = EnumColor.red.ToString();
                                    ret.ttsModContent = "无权限进出该厂区";
                                    ret.displayModContent = "无权限进出该厂区";
                                    ret.isOpenRelay = false;
                                    return;
                                }
                            }
                            else
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.isOpenRelay = false;

                                // Entry state "4" with no visitor id gets the "身份证登记有误" message
                                // and a log line with name, ID number and body. Any other state
                                // gets the plain stranger wording.
                                if (fkState == "4")
                                {
                                    ret.ttsModContent = "身份证登记有误";
                                    ret.displayModContent = "身份证登记有误";
                                    LogManage.WriteLog11(Model.AccessLog.AllLogType.健康码日志.ToString(), string.Format("身份证登记有误-{0}:{1},body:{2} ", data.name, data.idNumber, body));
                                }
                                else
                                {
                                    ret.ttsModContent = "陌生人禁止进出";
                                    ret.displayModContent = "陌生人禁止进出";
                                }
                            }
                            ret.qrCodeStatus = "00";
                        }
                        else
                        {
                            // username is still the card name here, since the visitor lookup runs
                            // only after a "TX" answer.
                            if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                            {
                                ret.displayModColor = EnumColor.yellow.ToString();
                                ret.ttsModContent = string.Format("{0},黄码禁止通行", username);
                                ret.displayModContent = "黄码禁止通行";
                                ret.isOpenRelay = false;
                                EJKM = EnumJKM.HM;
                                ret.qrCodeStatus = "01";
                            }
                            else if (!(retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX"))
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = string.Format("{0},健康码检验失败", username);
                                ret.displayModContent = "健康码检验失败";
                                ret.isOpenRelay = false;
                            }
                        }
                        // Reached only when no early return fired. The record uses dtAcc rather
                        // than a separate yzTime.
                        if (yztype == EnumYzType.身份证)
                        {
                            myz.AddJKM(yztype, dtAcc, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, EJKM);
                        }
                        else
                        {
                            myz.AddJKM(yztype, dtAcc, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, ret.isOpenRelay ? 1 : 0, EJKM);
                        }
                    }
                }


            }
        
        }

        public static void ValidSJFYFace(LTPCache mac, JKMType JKMTType, int interType, string HRServerPhotoPath, BackInfo bakinfo, EventInfo info, ref EventBackInfoJKM ret)
        {
            // Site-only variant. Any interType other than 1 is refused with "仅限工地模式" before
            // eventType is examined, and nothing is recorded. The site lookups also return SJCS
            // and MobileNo. An empty SJCS is denied as not reported. Any other value except "1" is
            // denied as breaking the rules, showing MobileNo when present. Only "1" goes on to the
            // same service check and outcomes as ValidFace.
            JKM_FJM_SFZ jkmSFZ = new JKM_FJM_SFZ();
            JKM_FJM_Ret.Root retJKM = null;
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);
            EnumJKM EJKM = EnumJKM.EJKM_NULL;
            if (interType != 1)
            {
                ret.displayModColor = EnumColor.red.ToString();
                ret.ttsModContent = "仅限工地模式";
                ret.displayModContent = "仅限工地模式";
                ret.isOpenRelay = false;
            }
            else
            {
                string empid = "";
                string kaoqinhao = "";
                string idcard = "";
                string username = "";
                string MobileNo = "";
                string SJCS = "";
                DateTime yzTime = DateTime.Now;
                string imagUrl = "";
                if (info.eventType == 5)
                {
                    if (info.data == null)
                    {//刷脸类型
                        if (info.personId == "STRANGERBABY" || string.IsNullOrEmpty(info.personId))
                        {//员工市面登记陌生人
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "访客禁止通行";
                            ret.displayModContent = "访客禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                        }
                        else
                        {
                            int siteEmpId = 0;
                            // The face lookup is always by site department and personId here. SJCS
                            // and MobileNo come back from it for the gate below.
                            DAL.cache.GetGongDiEmp(mac.DeptID, info.personId, out siteEmpId, out idcard, out username, out SJCS, out MobileNo);
                            if (siteEmpId > 0)
                                empid = siteEmpId.ToString();
                            if (!string.IsNullOrEmpty(empid))
                            {
                                if (SJCS == "")
                                {
                                    ret.displayModColor = EnumColor.yellow.ToString();
                                    ret.ttsModContent = "防疫平台未上报";
                                    ret.displayModContent = "防疫平台未上报";
                                    ret.isOpenRelay = false;
                                    myz.Add(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img);
                                }
                                else if (SJCS != "1" || SJCS == "")
                                {
                                    ret.displayModColor = EnumColor.yellow.ToString();
                                    ret.ttsModContent = "不符合防疫规则禁止通行";
                                    ret.displayModContent = string.IsNullOrEmpty(MobileNo) ? "不符合防疫规则" : MobileNo;
                                    ret.isOpenRelay = false;
                                    myz.Add(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img);
                                }
                                else
                                {
                                    // Past the SJCS gate the path matches ValidFace's face path.
                                    // Attendance is written before the answer is read, and records
                                    // key on the bare ID number.
                                    ret.name = username;
                                    ret.idCard = idcard;
                                    if (string.IsNullOrEmpty(idcard))
                                    {
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = "无有效身份证号码";
                                        ret.displayModContent = "无有效身份证号码";
                                        ret.isOpenRelay = false;
                                    }
                                    else
                                    {
                                        jkmSFZ.userName = username;
                                        jkmSFZ.userIdCard = idcard;
                                        jkmSFZ.checkTemperature = info.temperature;
                                        if (JKMTType == JKMType.FJM)
                                        {
                                            retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                                        }
                                        else if (JKMTType == JKMType.ZT)
                                        {
                                            jkmSFZ.userMobile = mac.machine_sn;
                                            VilidZT(jkmSFZ, out retJKM);
                                        }
                                        KqJLUpload.AddJL(mac, info.personId, info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                        if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX") //绿码
                                        {
                                            ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                            ret.displayModColor = EnumColor.green.ToString();
                                            ret.ttsModContent = string.Format("{0},绿码请通行", string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度"));
                                            ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                            ret.isOpenRelay = true;
                                            EJKM = EnumJKM.LM;
                                            ret.qrCodeStatus = "00";
                                            myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                        }
                                        else//黄码
                                        {
                                            if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                                            {
                                                ret.imgBase64 = JKMImage.GetCache("huangma_1.png");
                                                ret.displayModColor = EnumColor.red.ToString();
                                                ret.ttsModContent = string.Format("{0},黄码禁止通行", username);
                                                ret.displayModContent = "黄码禁止通行";
                                                ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                                ret.isOpenRelay = false;
                                                EJKM = EnumJKM.HM;
                                                ret.qrCodeStatus = "01";
                                            }
                                            else if (!(retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX"))
                                            {
                                                ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                                ret.displayModColor = EnumColor.red.ToString();
                                                ret.ttsModContent = string.Format("{0},健康码检验失败", username);
                                                ret.displayModContent = "健康码检验失败";
                                                ret.isOpenRelay = false;
                                            }
                                            myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "非法用户,禁止通行";
                                ret.displayModContent = "非法用户,禁止通行";
                                ret.isOpenRelay = false;
                                myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                            }
                        }
                    }
                    else
                    {
                        EventInfo_IDCardFace data = info.data;
                        EnumYzType yztype;
                        if (string.IsNullOrEmpty(info.idcardNum) && string.IsNullOrEmpty(info.personId))
                        {
                            yztype = EnumYzType.身份证;
                            idcard = data.idNumber;
                            username = data.name;
                        }
                        else
                        {
                            yztype = EnumYzType.人证识别;
                            idcard = data.idNumber;
                            username = data.name;
                        }
                        ret.name = username;
                        ret.idCard = idcard;
                        if (string.IsNullOrEmpty(data.idNumber))
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "未读取到身份证,禁止通行";
                            ret.displayModContent = "禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.身份证, yzTime, "STRANGERBABY", "陌生人", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                        }
                        else if (yztype == EnumYzType.人证识别 && info.result != 1 && data != null && !string.IsNullOrEmpty(data.idNumber))
                        {
                            ret.displayModColor = EnumColor.red.ToString();
                            ret.ttsModContent = "人证比对失败,禁止通行";
                            ret.displayModContent = "人证比对失败,禁止通行";
                            ret.isOpenRelay = false;
                            myz.Add(EnumYzType.人证识别, yzTime, "STRANGERBABY", info.result == 2 ? "人证比对失败" : "其他", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                        }
                        else
                        {
                            jkmSFZ.userName = username;
                            jkmSFZ.userIdCard = idcard;
                            jkmSFZ.checkTemperature = info.temperature;

                            int siteEmpId = 0;
                            // The card is looked up before any service call, and the SJCS gate is
                            // applied to the result. Denials at this gate are recorded as 人脸识别
                            // even though the event is a card read.
                            DAL.cache.GetGongDiEmpByShenFenzheng(mac.DeptID, idcard, out siteEmpId, out empid, out kaoqinhao, out username, out SJCS, out MobileNo);
                            if (siteEmpId > 0)
                                empid = siteEmpId.ToString();
                            if (SJCS == "")
                            {
                                ret.displayModColor = EnumColor.yellow.ToString();
                                ret.ttsModContent = "防疫平台未上报";
                                ret.displayModContent = "防疫平台未上报";
                                ret.isOpenRelay = false;
                                myz.Add(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img);
                            }
                            else if (SJCS != "1" || SJCS == "")
                            {
                                ret.displayModColor = EnumColor.yellow.ToString();
                                ret.ttsModContent = "不符合防疫规则禁止通行";
                                ret.displayModContent = string.IsNullOrEmpty(MobileNo) ? "不符合防疫规则" : MobileNo;
                                ret.isOpenRelay = false;
                                myz.Add(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img);
                            }
                            else
                            {
                                if (JKMTType == JKMType.FJM)
                                {
                                    retJKM = E7SM4FJM.PostSfzByCache(jkmSFZ);
                                }
                                else if (JKMTType == JKMType.ZT)
                                {
                                    jkmSFZ.userMobile = mac.machine_sn;
                                    VilidZT(jkmSFZ, out retJKM);
                                }
                                if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX")
                                {
                                    ret.displayModColor = EnumColor.green.ToString();
                                    // A green answer opens the relay whether or not an employee
                                    // was found. Attendance is written only when empid is
                                    // non-empty, and int.Parse throws on a non-numeric id.
                                    if (!string.IsNullOrEmpty(empid))
                                    {
                                        ret.displayModColor = EnumColor.green.ToString();
                                        if (empid != "")
                                        {
                                            KqJLUpload.AddJL(mac, int.Parse(empid), idcard, username, kaoqinhao, yztype == EnumYzType.身份证 ? info.data.photoPathBase64 : info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                            EJKM = EnumJKM.LM;
                                            ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                            ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                            ret.isOpenRelay = true;
                                            ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                        }
                                        else
                                        {
                                            EJKM = EnumJKM.LM;
                                            ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                            ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                            ret.isOpenRelay = true;
                                            ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                        }

                                    }
                                    else
                                    {
                                        EJKM = EnumJKM.LM;
                                        ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                        ret.isOpenRelay = true;
                                        ret.imgBase64 = JKMImage.GetCache("lvma_1.png");
                                    }
                                    ret.qrCodeStatus = "00";
                                }
                                else
                                {
                                    if (retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag != "TX")
                                    {
                                        ret.displayModColor = EnumColor.yellow.ToString();
                                        ret.ttsModContent = string.Format("{0},黄码禁止通行", data.name);
                                        ret.displayModContent = "黄码禁止通行";
                                        ret.imgBase64 = JKMImage.GetCache("hongma_1.png");
                                        ret.isOpenRelay = false;
                                        EJKM = EnumJKM.HM;
                                        ret.qrCodeStatus = "01";
                                    }
                                    else if (!(retJKM != null && retJKM.Response.Data != null && retJKM.Response.Data.CheckFlag == "TX"))
                                    {
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = string.Format("{0},健康码检验失败", data.name);
                                        ret.displayModContent = "健康码检验失败";
                                        ret.isOpenRelay = false;
                                    }
                                }
                                // Only card events that passed the SJCS gate reach this record
                                // call. SJCS denials above were already recorded through myz.Add.
                                if (yztype == EnumYzType.身份证)
                                {
                                    myz.AddJKM(yztype, yzTime, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, EJKM);
                                }
                                else
                                {
                                    myz.AddJKM(yztype, yzTime, data.idNumber, data.name, info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, ret.isOpenRelay ? 1 : 0, EJKM);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Site-only variant that asks E7SM4JDD.SM4ExecuteByCache instead of the FJM services, so
        /// JKMTType is unused. A pass needs hasReply, healthCode 1 and code 99. Reply fields fill
        /// the recorder's modelAddHs and the nucleic fields in ret. In the card path, healthCode 3,
        /// 100 and 101 get their own messages. As in ValidSJFYFace, interType other than 1 is
        /// refused with no record.
        /// </summary>
        public static void ValidSJFYFaceHS(LTPCache mac, JKMType JKMTType, int interType, string HRServerPhotoPath, BackInfo bakinfo, EventInfo info, ref EventBackInfoJKM ret)
        {
            JKM_JDD jkmSFZ = null;
            E7SM4JDD jdd = new E7SM4JDD();
            JKM_JDD_Ret retJKM = null;
            bool hasReply = false;
            string ReMsg = "";
            MachineYzList myz = new MachineYzList(mac, interType.ToString(), HRServerPhotoPath);
            EnumJKM EJKM = EnumJKM.EJKM_NULL;
            {
                if (interType != 1)
                {
                    ret.displayModColor = EnumColor.red.ToString();
                    ret.ttsModContent = "仅限工地模式";
                    ret.displayModContent = "仅限工地模式";
                    ret.isOpenRelay = false;
                }
                else
                {
                    string empid = "";
                    string kaoqinhao = "";
                    string idcard = "";
                    string username = "";
                    string MobileNo = "";
                    string SJCS = "";
                    Model.MachineYzList modelAdd = new Model.MachineYzList();
                    DateTime yzTime = DateTime.Now;
                    string imagUrl = "";
                    if (info.eventType == 5)
                    {
                        if (info.data == null)
                        {//刷脸类型
                            if (info.personId == "STRANGERBABY" || string.IsNullOrEmpty(info.personId))
                            {//员工市面登记陌生人
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "访客禁止通行";
                                ret.displayModContent = "访客禁止通行";
                                ret.isOpenRelay = false;
                                myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                            }
                            else
                            {
                                int siteEmpId = 0;
                                DAL.cache.GetGongDiEmp(mac.DeptID, info.personId, out siteEmpId, out idcard, out username, out SJCS, out MobileNo);
                                if (siteEmpId > 0)
                                {
                                    empid = siteEmpId.ToString();
                                    ret.name = username;
                                    ret.idCard = idcard;
                                    // Only a face with a site record above zero is sent, together
                                    // with its stored ID number, name, machine_sn and live image.
                                    // An unknown face never reaches the service.
                                    jkmSFZ = new JKM_JDD(idcard, username, mac.machine_sn, info.img);
                                    jdd.SM4ExecuteByCache(jkmSFZ, false, out hasReply, out ReMsg, out retJKM);
                                    // hasReply decides whether retJKM is read. DateTime.Parse
                                    // throws if hsjcsj is non-empty but not a parseable date, and
                                    // an empty value leaves nucleicAcidTime unset.
                                    if (hasReply)
                                    {
                                        modelAdd = new Model.MachineYzList();
                                        modelAdd.vaccineStatus = retJKM.hsjcjgmc;
                                        modelAdd.nucleicAcidTest = retJKM.hsjcjg;
                                        modelAdd.nucleicAcidOrgan = "";
                                        if (!string.IsNullOrEmpty(retJKM.hsjcsj))
                                            modelAdd.nucleicAcidTime = DateTime.Parse(retJKM.hsjcsj);
                                        myz.modelAddHs = modelAdd;
                                    }
                                }



                                if (!string.IsNullOrEmpty(empid))
                                {
                                    // SJCS is set to "1" straight after the lookup, so the face
                                    // path here goes directly to the ID-number and reply checks.
                                    SJCS = "1";
                                    if (SJCS == "")
                                    {
                                        ret.displayModColor = EnumColor.yellow.ToString();
                                        ret.ttsModContent = "防疫平台未上报";
                                        ret.displayModContent = "防疫平台未上报";
                                        ret.isOpenRelay = false;
                                        myz.Add(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img);
                                    }
                                    else if (SJCS != "1" || SJCS == "")
                                    {
                                        ret.displayModColor = EnumColor.yellow.ToString();
                                        ret.ttsModContent = "不符合防疫规则禁止通行";
                                        ret.displayModContent = string.IsNullOrEmpty(MobileNo) ? "不符合防疫规则" : MobileNo;
                                        ret.isOpenRelay = false;
                                        myz.Add(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img);
                                    }
                                    else
                                    {
                                        ret.name = username;
                                        ret.idCard = idcard;
                                        if (string.IsNullOrEmpty(idcard))
                                        {
                                            ret.displayModColor = EnumColor.red.ToString();
                                            ret.ttsModContent = "无有效身份证号码";
                                            ret.displayModContent = "无有效身份证号码";
                                            ret.isOpenRelay = false;
                                        }
                                        else
                                        {
                                            // Green needs a reply with healthCode 1 and code 99.
                                            // For example, healthCode 1 with code 0 is denied as
                                            // "校验失败". ret.nucleicDate and ret.vaccinateDate both
                                            // receive hsjcsj.
                                            if (hasReply && retJKM.healthCode == 1 && retJKM.code == 99)
                                            {
                                                KqJLUpload.AddJL(mac, info.personId, info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                                ret.displayModColor = EnumColor.green.ToString();
                                                ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                                ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                                ret.isOpenRelay = true;
                                                EJKM = EnumJKM.LM;
                                                ret.qrCodeStatus = "00";
                                                myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                                ret.qrCodeStatus = "00";
                                                ret.nucleicDate = ret.vaccinateDate = retJKM.hsjcsj;
                                                ret.nucleicStatus = retJKM.hsjcjg;
                                                ret.vaccinate = retJKM.hsjcjgmc;
                                            }
                                            else
                                            {
                                                // A failed or missing reply is logged with ReMsg,
                                                // which stays empty when no call was made. No myz
                                                // record is written on this path.
                                                ret.displayModColor = EnumColor.red.ToString();
                                                ret.ttsModContent = "校验失败,禁止通行";
                                                ret.displayModContent = "校验失败禁止通行";
                                                ret.isOpenRelay = false;
                                                LogManage.WriteLog(Model.AccessLog.AllLogType.健康码日志.ToString(), "健康码请求失败:" + ReMsg);
                                            }

                                        }
                                    }
                                }
                                else
                                {
                                    ret.displayModColor = EnumColor.red.ToString();
                                    ret.ttsModContent = "非法用户,禁止通行";
                                    ret.displayModContent = "非法用户,禁止通行";
                                    ret.isOpenRelay = false;
                                    myz.Add(EnumYzType.人脸识别, yzTime, "STRANGERBABY", EnumYzMethod.陌生人.ToString(), info.temperature, ret.isOpenRelay, info.img);
                                }
                            }
                        }
                        else
                        {
                            EventInfo_IDCardFace data = info.data;
                            EnumYzType yztype;
                            if (string.IsNullOrEmpty(info.idcardNum) && string.IsNullOrEmpty(info.personId))
                            {
                                yztype = EnumYzType.身份证;
                                idcard = data.idNumber;
                                username = data.name;
                            }
                            else
                            {
                                yztype = EnumYzType.人证识别;
                                idcard = data.idNumber;
                                username = data.name;
                            }
                            ret.name = username;
                            ret.idCard = idcard;
                            if (string.IsNullOrEmpty(data.idNumber))
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "未读取到身份证,禁止通行";
                                ret.displayModContent = "禁止通行";
                                ret.isOpenRelay = false;
                                myz.Add(EnumYzType.身份证, yzTime, "STRANGERBABY", "陌生人", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                            }
                            else if (yztype == EnumYzType.人证识别 && info.result != 1 && data != null && !string.IsNullOrEmpty(data.idNumber))
                            {
                                ret.displayModColor = EnumColor.red.ToString();
                                ret.ttsModContent = "人证比对失败,禁止通行";
                                ret.displayModContent = "人证比对失败,禁止通行";
                                ret.isOpenRelay = false;
                                myz.Add(EnumYzType.人证识别, yzTime, "STRANGERBABY", info.result == 2 ? "人证比对失败" : "其他", info.temperature, ret.isOpenRelay, info.data.photoPathBase64, info.img, 0);
                            }
                            else
                            {
                                // The card holder's name and ID are set in ret before the lookup.
                                // A card with no site record is never sent, so hasReply stays
                                // false and the holder later meets the "校验失败" branch if SJCS is
                                // "1".
                                int siteEmpId = 0;
                                ret.name = username;
                                ret.idCard = idcard;
                                DAL.cache.GetGongDiEmpByShenFenzheng(mac.DeptID, idcard, out siteEmpId, out empid, out kaoqinhao, out username, out SJCS, out MobileNo);
                                if (siteEmpId > 0)
                                {
                                    empid = siteEmpId.ToString();
                                    jkmSFZ = new JKM_JDD(data.idNumber, data.name, mac.machine_sn, info.data.photoPathBase64);
                                    // The card request carries the card's own ID number, name and
                                    // photo rather than the stored site record, and the reply
                                    // fills modelAddHs as in the face path.
                                    jdd.SM4ExecuteByCache(jkmSFZ, false, out hasReply, out ReMsg, out retJKM);
                                    if (hasReply)
                                    {
                                        modelAdd = new Model.MachineYzList();
                                        modelAdd.vaccineStatus = retJKM.hsjcjgmc;
                                        modelAdd.nucleicAcidTest = retJKM.hsjcjg;
                                        modelAdd.nucleicAcidOrgan = "";
                                        if (!string.IsNullOrEmpty(retJKM.hsjcsj))
                                            modelAdd.nucleicAcidTime = DateTime.Parse(retJKM.hsjcsj);
                                        myz.modelAddHs = modelAdd;
                                    }
                                }

                                // Unlike the face path, SJCS is taken from the lookup as it
                                // stands, so the not-reported and rule-failure denials can occur
                                // here.
                                if (SJCS == "")
                                {
                                    ret.displayModColor = EnumColor.yellow.ToString();
                                    ret.ttsModContent = "防疫平台未上报";
                                    ret.displayModContent = "防疫平台未上报";
                                    ret.isOpenRelay = false;
                                    myz.Add(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img);
                                }
                                else if (SJCS != "1" || SJCS == "")
                                {
                                    ret.displayModColor = EnumColor.yellow.ToString();
                                    ret.ttsModContent = "不符合防疫规则禁止通行";
                                    ret.displayModContent = string.IsNullOrEmpty(MobileNo) ? "不符合防疫规则" : MobileNo;
                                    ret.isOpenRelay = false;
                                    myz.Add(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img);
                                }
                                else
                                {
                                    if (hasReply)
                                    {
                                        if (retJKM.healthCode == 1 && retJKM.code == 99)
                                        {
                                            // Attendance here is keyed by the kaoqinhao returned
                                            // from the card lookup, where the face path uses
                                            // personId. The record itself is filed under 人脸识别.
                                            KqJLUpload.AddJL(mac, kaoqinhao, info.img, DateTime.Now, interType.ToString(), HRServerPhotoPath, info.temperature, ref imagUrl);
                                            ret.displayModColor = EnumColor.green.ToString();
                                            ret.ttsModContent = string.Format("{0},绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                            ret.displayModContent = string.Format("{0}绿码请通行", (string.IsNullOrEmpty(info.temperature) ? "" : string.Concat(info.temperature, "度")));
                                            ret.isOpenRelay = true;
                                            EJKM = EnumJKM.LM;
                                            ret.qrCodeStatus = "00";
                                            myz.AddJKM(EnumYzType.人脸识别, yzTime, idcard, username, info.temperature, ret.isOpenRelay, info.img, EJKM);
                                            ret.qrCodeStatus = "00";
                                            ret.nucleicDate = ret.vaccinateDate = retJKM.hsjcsj;
                                            ret.nucleicStatus = retJKM.hsjcjg;
                                            ret.vaccinate = retJKM.hsjcjgmc;
                                        }
                                        else
                                        {
                                            // healthCode 3 gives EJKM 红 in red. 100 gives EJKM HM
                                            // with the "橙码" text in yellow. Both report "01". 101
                                            // asks for a retry with the relay closed, status "00"
                                            // and EJKM_NULL. Any other code is a plain failure.
                                            // None of these branches writes a myz record.
                                            if (retJKM.healthCode == 3)
                                            {
                                                EJKM = EnumJKM.红;
                                                ret.displayModColor = EnumColor.red.ToString();
                                                ret.ttsModContent = string.Format("{0},红码禁止通行", username);
                                                ret.displayModContent = "红码禁止通行";
                                                ret.isOpenRelay = false;
                                                ret.qrCodeStatus = "01";
                                            }
                                            else if (retJKM.healthCode == 100)
                                            {
                                                EJKM = EnumJKM.HM;
                                                ret.displayModColor = EnumColor.yellow.ToString();
                                                ret.ttsModContent = string.Format("{0},橙码禁止通行", retJKM.name);
                                                ret.displayModContent = "橙码禁止通行";
                                                ret.isOpenRelay = false;
                                                ret.qrCodeStatus = "01";
                                            }
                                            else if (retJKM.healthCode == 101)
                                            {
                                                EJKM = EnumJKM.EJKM_NULL;
                                                ret.displayModColor = EnumColor.green.ToString();
                                                ret.ttsModContent = "健康码校验失败请重试";
                                                ret.displayModContent = "健康码校验失败请重试";
                                                ret.isOpenRelay = false;
                                                ret.qrCodeStatus = "00";
                                            }
                                            else
                                            {
                                                ret.displayModColor = EnumColor.red.ToString();
                                                ret.ttsModContent = string.Format("{0},健康码检验失败", username);
                                                ret.displayModContent = "健康码检验失败";
                                                ret.isOpenRelay = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // No reply at all, including the case where no site record
                                        // was found so no call was made. The gate stays closed and
                                        // ReMsg is logged.
                                        ret.displayModColor = EnumColor.red.ToString();
                                        ret.ttsModContent = "校验失败,禁止通行";
                                        ret.displayModContent = "校验失败禁止通行";
                                        ret.isOpenRelay = false;
                                        LogManage.WriteLog(Model.AccessLog.AllLogType.健康码日志.ToString(), "健康码请求失败:" + ReMsg);
                                    }

                                }


                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Thin wrapper that sends the request to E7ZTFJM.PostSfzByCache and hands its answer back
        /// through the out parameter. The callers reach this path for JKMType.ZT.
        /// </summary>
        public static void VilidZT(JKM_FJM_SFZ jkmSfz, out JKM_FJM_Ret.Root retJKM)
        {
            retJKM = E7ZTFJM.PostSfzByCache(jkmSfz);
        }

        /// <summary>
        /// QR counterpart of VilidZT: forwards the request to E7ZTFJM.PostQrCode and returns its
        /// answer through the out parameter for ValidQRCode.
        /// </summary>
        public static void VilidZQRCode(JKM_FJM_QrCode jkmQrCode, out JKM_FJM_Ret.Root retJKM)
        {
            retJKM = E7ZTFJM.PostQrCode(jkmQrCode);
        }

    }
}

/*
 * Drives a firmware update of a USB HID device, plus device self-tests and production-date writes,
 * using a byte-stuffed frame protocol carried inside HID reports. connect opens each enumerated
 * device with the expected vendor and product IDs and probes it with a link test frame.
 * WriteTxFrame builds a command into TxBuffer and writeMsg sends it in report-sized slices. Each
 * finished write starts one asynchronous read, and RxDataProcess parses those bytes back into
 * RxBuffer, setting SmLnkPkgMsg when a frame's checksum matches. WaitForDeviceAck polls that flag,
 * so every request is a send followed by a wait on the same shared buffers, and requests must not
 * overlap. StartUpdateTask runs RunUpdateTask on a delegate thread, where the reply code in
 * RxBuffer[0] picks each next step, from device query through erase, page writes and checksums to
 * reboot.
 */
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;

namespace UC4Tool
{

    #region Hid通讯

    /// <summary>
    /// Holds one device connection and one protocol state at a time in instance fields, so one
    /// instance serves one device and one task.
    /// </summary>
    public class BeltazaHidCommunication
    {
        /// <summary>
        /// Milliseconds that connect and write wait for a reply; WaitForDeviceAck resends once
        /// after this time, so a request can take about twice this long before it throws.
        /// </summary>
        public const int WRITE_TIMEOUT = 1000;

        /// <summary>
        /// Capacity of TxBuffer, RxBuffer and the scratch payload in WriteTxFrame; the largest
        /// frame, WriteAppData with 157 payload bytes, still fits if every byte were doubled by
        /// stuffing.
        /// </summary>
        const int UART_BUFFER_SIZE = 512;

        const byte PC_ADDR = 0x01;

        const byte SLAVER_ADDR = 0x02;

        const byte TargetMcuId = 0;

        /// <summary>
        /// Offset, from the start of the application image, of the 32-bit word that
        /// GetFlashHdInfoTab reads as the info table's address.
        /// </summary>
        const UInt32 TARGET_INFO_TAB_VECTOR_ADD = 0x28;
        /// <summary>
        /// Table marker that GetFlashHdInfoTab accepts and then overwrites with 0xFF bytes before
        /// the image is sent.
        /// </summary>
        const UInt32 APP_DATA_CHECK = 0xAA55CC33;
        /// <summary>
        /// Rejected as a table address but accepted as the table marker value.
        /// </summary>
        const UInt32 APP_DATA_CHECK_NULL = 0xFFFFFFFF;

        /// <summary>
        /// Image bytes carried per write command; write addresses advance by this amount.
        /// </summary>
        const byte PAGE_SIZE = 128;

        #region File Header Info & Table
        /// <summary>
        /// Header at the start of the firmware file: eight 32-bit fields, 32 bytes, which is the
        /// Marshal.SizeOf offset added everywhere to reach image data. The application image
        /// follows it, then the data section.
        /// </summary>
        struct TFileHeadInfo
        {
            public UInt32 EncryptionKey;
            public UInt32 FileCheckSum;
            public UInt32 AppStorageOffset;
            public UInt32 DataStorageOffset;
            public UInt32 AppSize;
            public UInt32 DataSize;
            public UInt32 OriginalBaudRate;
            public UInt32 RapidBaudRate;
        }

        /// <summary>
        /// Info table located inside the application image; its ID and hardware version are matched
        /// against the query reply, and its start address and size fill EraseApp. Sequential
        /// layout, 28 bytes.
        /// </summary>
        public struct TFlashInfoTable
        {
            public UInt32 AppDataCheck;

            public Byte DeviceID0, DeviceID1, DeviceID2, DeviceID3, DeviceID4, DeviceID5, DeviceID6, DeviceID7;

            public Byte HwMajorVersion, HwMinorVersion, HwRevisionVersion, HwLayoutNumber;

            public Byte SwMajorVersion, SwMinorVersion, SwRevisionVersion, SwBuildNumber;

            public UInt32 AppStartAddress;
            public UInt32 AppSize;
        }
        #endregion

        /// <summary>
        /// Sized by connect to the device's input and output report lengths; each holds one report
        /// at a time.
        /// </summary>
        private Byte[] inputBuff;
        private Byte[] outputBuff;
        /// <summary>
        /// Header of the image in UpdateFileBuf; every image offset and size in WriteTxFrame comes
        /// from here.
        /// </summary>
        private TFileHeadInfo FileHeadInfo;
        public TFlashInfoTable AppInfoTable;

        /// <summary>
        /// Target address of the page being written; its file index is this minus AppStorageOffset
        /// plus the 32-byte header.
        /// </summary>
        UInt32 AppUpdateWriteAddress = 0;
        /// <summary>
        /// Target address of the data page being written, counted from DataStorageOffset.
        /// </summary>
        UInt32 ExFlashUpdateWriteAddress = 0;

        /// <summary>
        /// Firmware file decrypted in place by ReadFirmwareInfo; it holds whichever image was
        /// loaded last, and that image is what the write and checksum commands send.
        /// </summary>
        public byte[] UpdateFileBuf;

        /// <summary>
        /// Default used by WriteWorkingPara when the packet carries no parameter.
        /// </summary>
        TWorkingPara workingPara;
        TWorkingPara workingParaSet;

        public ProgressbarForm progressbarForm;

        #region 通讯相关
        HidType hid = null;
        /// <summary>
        /// Stream over the HID handle, used for both BeginWrite and BeginRead; null when no device
        /// is open, which makes writeMsg and WriteCompleted return early.
        /// </summary>
        FileStream hidDevice = null;

        /// <summary>
        /// Payload of the frame being parsed, reply code at index 0. It is overwritten byte by byte
        /// as data arrives, so it is only meaningful after WaitForDeviceAck has returned true.
        /// </summary>
        public Byte[] RxBuffer = new Byte[UART_BUFFER_SIZE];

        /// <summary>
        /// Encoded frame waiting to go out; TxLen is its length and TxPos how many of its bytes
        /// have already been copied into reports.
        /// </summary>
        Byte[] TxBuffer = new Byte[UART_BUFFER_SIZE];

        /// <summary>
        /// Set by RxDataProcess on a matching checksum and cleared by SendDataFrame before each
        /// send; the wait and update loops poll it across threads.
        /// </summary>
        bool SmLnkPkgMsg = false;

        /// <summary>
        /// Set by connect from the link test reply; true unless the device reported its application
        /// running.
        /// </summary>
        bool isInBoot = false;

        /// <summary>
        /// Data bytes still expected in the frame being parsed.
        /// </summary>
        Byte RxDataCount;

        Byte FrameAddress;

        /// <summary>
        /// Running 8-bit sum of the address, length and data bytes of the frame being parsed.
        /// </summary>
        Byte RxFrameChkSum;

        Byte RxFrameLength;

        Byte RxFrameDataP;

        bool isLnkSta = false;
        byte LnkFailTimes = 0;

        int TxLen = 0;
        int TxPos = 0;

        public Byte[] RxTempPkgBuf = new Byte[UART_BUFFER_SIZE];

        /// <summary>
        /// Length of the current run of 0xAA bytes on the receive side; its parity tells a frame
        /// start from an escaped data byte.
        /// </summary>
        byte SyncByteCount = 0;

        /// <summary>
        /// Set from outside to end the wait and update loops.
        /// </summary>
        private bool isFormClosed = false;

        public bool IsFormClosed
        {
            set
            {
                isFormClosed = value;
            }

            get
            {
                return isFormClosed;
            }
        }

        bool isReadCompleted = false;

        bool isWriteCompleted = false;

        bool isRelink = false;


        #region 通讯发送命令 TCmdPacket

        public class TCmdPacket
        {
            public BgCMD bgCMD;
            public object para;
            public bool notifyMessage = false;
        }

        /// <summary>
        /// Pending commands in insertion order, shared between threads under cmdListLock.
        /// </summary>
        List<TCmdPacket> cmdList = new List<TCmdPacket>();
        object cmdListLock = new object();

        /// <summary>
        /// addCmdList drops any command beyond this count without notice.
        /// </summary>
        const int CMD_LIST_MAX_SIZE = 10;

        /// <summary>
        /// Returns the head without removing it, or null when empty; a peek followed by
        /// removeCmdListFirstItem consumes one command.
        /// </summary>
        public TCmdPacket getCmdListFirstItem()
        {
            TCmdPacket tCmdPacket = null;
            lock (cmdListLock)
            {
                if (cmdList.Count > 0)
                {
                    tCmdPacket = cmdList[0];

                }
            }
            return tCmdPacket;
        }

        /// <summary>
        /// Linear scan by command kind, so a caller can see whether that kind is already queued.
        /// </summary>
        public bool cmdListContain(BgCMD bgCMD)
        {
            Boolean rtn = false;
            lock (cmdListLock)
            {
                foreach (TCmdPacket e in cmdList)
                {
                    if (bgCMD == e.bgCMD)
                    {
                        rtn = true;
                        break;
                    }
                }
            }
            return rtn;
        }


        /// <summary>
        /// With 10 packets queued the new one is ignored and nothing reports it.
        /// </summary>
        public void addCmdList(TCmdPacket cmdPacket)
        {
            lock (cmdListLock)
            {
                if (cmdList.Count < CMD_LIST_MAX_SIZE)
                {
                    cmdList.Add(cmdPacket);
                }
            }
        }

        public void removeCmdListFirstItem()
        {
            lock (cmdListLock)
            {
                if (cmdList.Count > 0)
                {
                    cmdList.RemoveAt(0);
                }
            }
        }

        public void clearCmdList()
        {
            lock (cmdListLock)
            {
                cmdList.Clear();
            }
        }

        #endregion
        /// <summary>
        /// Commands WriteTxFrame can build; DeviceRename has no case there, so it gives TxLen 0 and
        /// nothing is sent.
        /// </summary>
        public enum BgCMD
        {
            TestLinker, QueryDevice, AppUpdate, EraseApp, WriteApp, AppCheckSum, RebootToApp, DeviceRename, WriteAppData, AppDataCheckSum, CheckDeviceState, WriteProduceData, WriteWorkingPara
        };
        /// <summary>
        /// Only the low 8 bits of type and the low 16 bits of the other fields are sent.
        /// </summary>
        public struct TWorkingPara
        {
            public int type;
            public int batteryType;
            public int volt;
            public int current;
        }
        /// <summary>
        /// Sent as byte 1 of CheckDeviceState.
        /// </summary>
        enum CheckContext { CheckState=0, SelfTest=1, VolCal=0x10, Ch1CurCal = 0x20, Ch2CurCal = 0x21, TestMode1 = 0x40, TestMode2 = 0x41, TestMode3 = 0x42, TestMode4 = 0x43};
        /// <summary>
        /// Indexed by the error code in byte 2 of a self-test reply; index 0 is the no-error text.
        /// </summary>
        private String[] errorCodeMessages = { "设备正常", "晶振异常", "输入电压超出范围", "通道1温度测量异常", "通道2温度测量异常", "通道1电流零点电压异常", "通道2电流零点电压异常", "通道3电流零点电压异常", "通道4电流零点电压异常",
                                          "通道1零电压异常", "通道2零电压异常", "通道3零电压异常", "通道4零电压异常", "通道1保护电压异常", "通道2保护电压异常", "通道3保护电压异常", "通道4保护电压异常", "通道1电流打开异常",
                                          "通道2电流打开异常", "通道3电流打开异常", "通道4电流打开异常", "通道1电流关闭异常", "通道2电流关闭异常", "通道3电流关闭异常", "通道4电流关闭异常", "通道1电压校准异常", "通道2电压校准异常",
                                          "通道3电压校准异常", "通道4电压校准异常", "保存校准数据异常" };

        /// <summary>
        /// Receive parser states; rbpsWaitSync ignores bytes until an odd run of 0xAA is followed
        /// by another byte.
        /// </summary>
        private enum TRxBytePrsSta { rbpsWaitSync = 0, rbpsWaitAddress, rbpsWaitLength, rbpsWaitData, rbpsWaitChkSum };
        private TRxBytePrsSta RxFrameStatus = TRxBytePrsSta.rbpsWaitSync;

        /// <summary>
        /// tsStart while RunUpdateTask runs, tsErr after a step throws (which also makes every
        /// WaitForDeviceAck throw), tsStop once the task ends otherwise.
        /// </summary>
        public enum TaskState { tsStop, tsStart, tsErr, tsComplete };
        public TaskState taskState = TaskState.tsStop;

        private enum TTestModeState { tmsIdle = 0x00, tmsSelfTestOk = 0x01, tmsCurrentOk = 0x02, tmsVoltageOk = 0x03, tmsWait = 0x04, tmsInit = 0x05, tmsPowerOnCheck = 0x06, tmsNormal = 0x07, tmsHardErr = 0x08, tmsInputErr = 0x09,
            tmsSelfTestInit = 0x0A, tmsSelfTestZero13 =0x0B, tmsSelfTestZero24 = 0x0C, tmsSelfTestProtect = 0x0D, tmsSelfTestErr = 0x0E,
            tmsCurrentInit = 0x0F, tmsCurrentOn = 0x10, tmsCurrentOff = 0x11, tmsCurrentErr = 0x12, 
            tmsVoltageCalc = 0x13, tmsVoltageCheck = 0x14, tmsVoltageErr = 0x15};

        private enum UpdateStyle
        {
            checkNewVersion = 0,
            forceUpdate = 1,
            closeUpdate = 2,
            testMode = 3,
        };

        /// <summary>
        /// Forces the boot switch on the first pass of AppUpdateCmd, which then changes it to
        /// checkNewVersion.
        /// </summary>
        UpdateStyle updateStyle = UpdateStyle.forceUpdate;

        #endregion

        #region HID读写
        /// <summary>
        /// Returns true once a device answers the link test frame; exceptions are written to the
        /// console and give false.
        /// </summary>
        public bool connect()
        {
            bool rtn = false;
            try
            {
                List<String> deviceList = new List<string>();

                HidType.GetHidDeviceList(ref deviceList);
                foreach (String strPath in deviceList)
                {
                    // Releases whatever an earlier iteration or connection opened before this path
                    // is tried.
                    CloseCurHidDev();
                    hid = new HidType();
                    if (hid.CT_CreateFile(strPath))
                    {
                        HidType.HIDD_ATTRIBUTES attr;
                        // Unmanaged buffer for the serial string, freed right after it is copied
                        // into a managed string.
                        IntPtr serialNumberBuffer = Marshal.AllocHGlobal(UART_BUFFER_SIZE);

                        // retrieves attributes of a specified device
                        HidType.HidD_GetAttributes(hid.HidHandle, out attr);
                        // get hid sn
                        HidType.HidD_GetSerialNumberString(hid.HidHandle, serialNumberBuffer, UART_BUFFER_SIZE);

                        String SerialNumber = Marshal.PtrToStringAuto(serialNumberBuffer);
                        Marshal.FreeHGlobal(serialNumberBuffer);

                        // save hid info
                        hid.setHidAttr(attr);
                        hid.setSerial(SerialNumber);
                        IntPtr preparseddata;
                        HidType.HidD_GetPreparsedData(hid.HidHandle, out preparseddata);
                        HidType.HIDP_CAPS t_hidp_caps;
                        HidType.HidP_GetCaps(preparseddata, out t_hidp_caps);
                        HidType.HidD_FreePreparsedData(ref preparseddata);

                        // HID capability lengths include the report ID byte, and writeMsg and the
                        // read use them as full report sizes.
                        hid.setInputReportLength(t_hidp_caps.InputReportByteLength);
                        hid.setOutputReportLength(t_hidp_caps.OutputReportByteLength);

                        // Other devices are skipped. The stream wraps the handle with ownsHandle
                        // false, so closing the stream leaves the handle to hid.
                        if (HidType.TEST_VID == hid.getHidAttr().VendorID && HidType.TEST_PID == hid.getHidAttr().ProductID)
                        {
                            // No buffering of data.
                            hidDevice = new FileStream(new SafeFileHandle(hid.HidHandle, false), FileAccess.ReadWrite, hid.getInputReportLength(), true);
                            inputBuff = new byte[hid.getInputReportLength()];
                            outputBuff = new byte[hid.getOutputReportLength()];

                            // If no valid frame arrives, WaitForDeviceAck throws after two
                            // timeouts. The outer catch turns that into false and ends the whole
                            // search instead of trying the next device.
                            WriteTxFrame(BgCMD.TestLinker);
                            WaitForDeviceAck(WRITE_TIMEOUT);
                            if (SmLnkPkgMsg)
                            {
                                clearCmdList();
                                // Byte 1 of the link test reply: 1 means the application is
                                // running; any other value marks the device as in boot.
                                if (RxBuffer[1] == 1)
                                {
                                    isInBoot = false;
                                }
                                else
                                {
                                    isInBoot = true;
                                }
                                rtn = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return rtn;
        }

        /// <summary>
        /// Closes both handles and always clears the references, even if closing throws, so later
        /// calls see no device.
        /// </summary>
        public void CloseCurHidDev()
        {
            try
            {
                if (hid != null)
                    hid.close();
                if (hidDevice != null)
                    hidDevice.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                hidDevice = null;
                hid = null;
            }
        }



        private void WriteTxFrame(BgCMD cmd)
        {
            WriteTxFrame(cmd, null);
        }

        /// <summary>
        /// Builds the payload for cmd in a scratch buffer, frames it into TxBuffer and sends the
        /// first report. Multi-byte fields go low byte first, so an AppSize of 0x00012345 is sent
        /// as 45 23 01 00.
        /// </summary>
        private void WriteTxFrame(BgCMD cmd, object para)
        {
            Byte[] Buff = new Byte[UART_BUFFER_SIZE];
            UInt32 crc;
            DateTime dt;
            int pos;
            TWorkingPara workingPara;

            switch (cmd)
            {
                case BgCMD.TestLinker:
                    Buff[0] = 0x00;
                    TxLen = ConstructTxDataFrame(Buff, 0x01);
                    break;
                case BgCMD.QueryDevice:
                    Buff[0] = 0xE0;
                    TxLen = ConstructTxDataFrame(Buff, 0x01);
                    break;
                case BgCMD.AppUpdate:
                    Buff[0] = 0xF0;
                    Buff[1] = 0xAC;
                    TxLen = ConstructTxDataFrame(Buff, 0x02);
                    break;
                case BgCMD.EraseApp:
                    Buff[0] = 0xF2;
                    Buff[1] = 0x00;
                    // The erase range comes from the info table inside the image, not from the
                    // file header.
                    Buff[2] = (Byte)(AppInfoTable.AppStartAddress & 0xFF);
                    Buff[3] = (Byte)((AppInfoTable.AppStartAddress >> 8) & 0xFF);
                    Buff[4] = (Byte)((AppInfoTable.AppStartAddress >> 16) & 0xFF);
                    Buff[5] = (Byte)((AppInfoTable.AppStartAddress >> 24) & 0xFF);
                    Buff[6] = (Byte)(AppInfoTable.AppSize & 0xFF);
                    Buff[7] = (Byte)((AppInfoTable.AppSize >> 8) & 0xFF);
                    Buff[8] = (Byte)((AppInfoTable.AppSize >> 16) & 0xFF);
                    Buff[9] = (Byte)((AppInfoTable.AppSize >> 24) & 0xFF);
                    TxLen = ConstructTxDataFrame(Buff, 0x0A);
                    break;
                case BgCMD.WriteApp:
                    Buff[0] = 0xF4;
                    Buff[1] = 0x00;
                    Buff[2] = (Byte)(AppUpdateWriteAddress & 0xFF);
                    Buff[3] = (Byte)((AppUpdateWriteAddress >> 8) & 0xFF);
                    Buff[4] = (Byte)((AppUpdateWriteAddress >> 16) & 0xFF);
                    Buff[5] = (Byte)((AppUpdateWriteAddress >> 24) & 0xFF);
                    // Copies one 128-byte page; with the 32-byte header, a write address of
                    // AppStorageOffset + 256 reads file bytes 288 to 415.
                    for (int i = 0; i < PAGE_SIZE; i++)
                        Buff[6 + i] = UpdateFileBuf[AppUpdateWriteAddress - FileHeadInfo.AppStorageOffset + Marshal.SizeOf(typeof(TFileHeadInfo)) + i];
                    // 6 header bytes plus 128 data bytes give size 0x86 (134).
                    TxLen = ConstructTxDataFrame(Buff, 0x86);
                    break;
                case BgCMD.AppCheckSum:
                    UInt32 chksum = 0;
                    Buff[0] = 0xF6;
                    Buff[1] = 0x35;
                    Buff[2] = 0x00;
                    // Unlike EraseApp, the checksum range comes from the file header.
                    Buff[3] = (Byte)(FileHeadInfo.AppStorageOffset & 0xFF);
                    Buff[4] = (Byte)((FileHeadInfo.AppStorageOffset >> 8) & 0xFF);
                    Buff[5] = (Byte)((FileHeadInfo.AppStorageOffset >> 16) & 0xFF);
                    Buff[6] = (Byte)((FileHeadInfo.AppStorageOffset >> 24) & 0xFF);
                    Buff[7] = (Byte)(FileHeadInfo.AppSize & 0xFF);
                    Buff[8] = (Byte)((FileHeadInfo.AppSize >> 8) & 0xFF);
                    Buff[9] = (Byte)((FileHeadInfo.AppSize >> 16) & 0xFF);
                    Buff[10] = (Byte)((FileHeadInfo.AppSize >> 24) & 0xFF);
                    // Sums the image as little-endian 32-bit words with wrap-around. This runs
                    // after GetFlashHdInfoTab may have replaced the table marker with 0xFF bytes,
                    // so the sum covers the bytes actually written.
                    for (int i = Marshal.SizeOf(typeof(TFileHeadInfo)); i < FileHeadInfo.AppSize + Marshal.SizeOf(typeof(TFileHeadInfo)); i += 4)
                    {
                        chksum += BitConverter.ToUInt32(UpdateFileBuf, i);
                    }
                    Buff[11] = (Byte)(chksum & 0xFF);
                    Buff[12] = (Byte)((chksum >> 8) & 0xFF);
                    Buff[13] = (Byte)((chksum >> 16) & 0xFF);
                    Buff[14] = (Byte)((chksum >> 24) & 0xFF);
                    TxLen = ConstructTxDataFrame(Buff, 0x0F);
                    break;
                case BgCMD.RebootToApp:
                    Buff[0] = 0xFC;
                    Buff[1] = 0xCA;
                    TxLen = ConstructTxDataFrame(Buff, 0x02);
                    break;
                case BgCMD.CheckDeviceState:
                    Buff[0] = 0xFE;
                    // Sends whatever the caller last stored in checkContext.
                    Buff[1] = (Byte)checkContext;
                    TxLen = ConstructTxDataFrame(Buff, 0x02);
                    break;
                case BgCMD.WriteAppData:
                    Buff[0] = 0x20;
                    Buff[1] = 0x05;
                    Buff[2] = 0x00;
                    Buff[3] = 0x00;
                    Buff[4] = 0x00;
                    // Bytes 2 to 4 are zero and the address follows at 5 to 8. Byte 9 is the page
                    // length, and bytes 13 to 28 are zero padding before the data at 29.
                    Buff[5] = (Byte)(ExFlashUpdateWriteAddress & 0xFF);
                    Buff[6] = (Byte)((ExFlashUpdateWriteAddress >> 8) & 0xFF);
                    Buff[7] = (Byte)((ExFlashUpdateWriteAddress >> 16) & 0xFF);
                    Buff[8] = (Byte)((ExFlashUpdateWriteAddress >> 24) & 0xFF);
                    Buff[9] = PAGE_SIZE;
                    Buff[10] = 0x00;
                    Buff[11] = 0x00;
                    Buff[12] = 0x00;
                    for (int i = 0; i < 16; i++)
                        Buff[13 + i] = 0;
                    // The data section follows the header and the application image, so a write
                    // address of DataStorageOffset maps to file index 32 + AppSize.
                    for (int i = 0; i < PAGE_SIZE; i++)
                        Buff[29 + i] = UpdateFileBuf[ExFlashUpdateWriteAddress - FileHeadInfo.DataStorageOffset + i + FileHeadInfo.AppSize + (UInt32)Marshal.SizeOf(typeof(TFileHeadInfo))];
                    // 29 header bytes plus 128 data bytes.
                    TxLen = ConstructTxDataFrame(Buff, 157);
                    break;
                case BgCMD.AppDataCheckSum:
                    crc = 0;
                    Buff[0] = 0x20;
                    Buff[1] = 0x06;
                    Buff[2] = 0x00;
                    Buff[3] = 0x00;
                    Buff[4] = 0x00;
                    Buff[5] = (Byte)(FileHeadInfo.DataStorageOffset & 0xFF);
                    Buff[6] = (Byte)((FileHeadInfo.DataStorageOffset >> 8) & 0xFF);
                    Buff[7] = (Byte)((FileHeadInfo.DataStorageOffset >> 16) & 0xFF);
                    Buff[8] = (Byte)((FileHeadInfo.DataStorageOffset >> 24) & 0xFF);
                    Buff[9] = (Byte)(FileHeadInfo.DataSize & 0xFF);
                    Buff[10] = (Byte)((FileHeadInfo.DataSize >> 8) & 0xFF);
                    Buff[11] = (Byte)((FileHeadInfo.DataSize >> 16) & 0xFF);
                    Buff[12] = (Byte)((FileHeadInfo.DataSize >> 24) & 0xFF);
                    // Unlike AppCheckSum, this sums single bytes of the data section.
                    for (int i = (int)FileHeadInfo.AppSize + Marshal.SizeOf(typeof(TFileHeadInfo)); i < FileHeadInfo.AppSize + Marshal.SizeOf(typeof(TFileHeadInfo)) + FileHeadInfo.DataSize; i++)
                    {
                        crc += UpdateFileBuf[i];
                    }
                    Buff[13] = (Byte)(crc & 0xFF);
                    Buff[14] = (Byte)((crc >> 8) & 0xFF);
                    Buff[15] = (Byte)((crc >> 16) & 0xFF);
                    Buff[16] = (Byte)((crc >> 24) & 0xFF);
                    TxLen = ConstructTxDataFrame(Buff, 17);
                    break;
                case BgCMD.WriteProduceData:
                    dt = DateTime.Now;
                    Buff[0] = 0xAC;
                    // The year goes out as one byte offset from 2000.
                    Buff[1] = (Byte)(dt.Year - 2000);
                    Buff[2] = (Byte)dt.Month;
                    Buff[3] = (Byte)dt.Day;
                    Buff[4] = (Byte)dt.Hour;
                    Buff[5] = (Byte)dt.Minute;
                    Buff[6] = (Byte)dt.Second;

                    TxLen = ConstructTxDataFrame(Buff, 7);
                    break;
                case BgCMD.WriteWorkingPara:
                    pos = 0;
                    // A parameter in the packet, when present, overrides the stored workingPara.
                    workingPara = this.workingPara;
                    if (para != null)
                    {
                        workingPara = (TWorkingPara)para;
                    }
                    Buff[pos++] = 0xF2;
                    Buff[pos++] = (Byte)workingPara.type;
                    // Each 16-bit value goes low byte first, so a volt of 4200 (0x1068) is sent as
                    // 0x68 0x10.
                    Buff[pos++] = (Byte)((workingPara.batteryType) & 0xff);
                    Buff[pos++] = (Byte)((workingPara.batteryType >> 8) & 0xff);
                    Buff[pos++] = (Byte)((workingPara.volt) & 0xff);
                    Buff[pos++] = (Byte)((workingPara.volt >> 8) & 0xff);
                    Buff[pos++] = (Byte)((workingPara.current) & 0xff);
                    Buff[pos++] = (Byte)((workingPara.current >> 8) & 0xff);

                    // pos ends at 8, which becomes the frame size.
                    TxLen = ConstructTxDataFrame(Buff, (byte)(pos & 0xff));
                    break;
                default:
                    TxLen = 0;
                    break;
            }
            // TxLen 0 means no frame was built, so nothing is sent and a following wait runs into
            // its timeout.
            if (TxLen != 0)
                SendDataFrame();
        }


/// <summary>
/// 等待指令处理返回
/// </summary>
/// <returns></returns>
		private bool WaitForDeviceAck(int timeout)
{
            // Polls SmLnkPkgMsg until a valid frame arrives and returns false early if the form is
            // closed. After timeout ms it resends the frame once, and a second timeout throws;
            // with 2000 ms it gives up after about 4000 ms. A task already in tsErr throws at
            // once.
            byte cnt = 0;

            int tickCount=0;

            long ticks = DateTime.Now.Ticks;

         while (true)
            {
                tickCount=(int) ((DateTime.Now.Ticks-ticks)/TimeSpan.TicksPerMillisecond);
                if (timeout<=tickCount)
                {
                    if (++cnt>1)
                        throw new Exception("通讯超时");
                    // SendDataFrame restarts at TxPos 0, so the resend covers the whole frame, not
                    // only the unsent remainder.
                    SendDataFrame();
                    ticks = DateTime.Now.Ticks;
                }

                // Yields without sleeping, so the loop keeps spinning while it waits.
                Thread.Sleep(0);

                // task fail
                if (TaskState.tsErr == taskState)
                {
					throw new Exception("通讯失败");
                }

                if (SmLnkPkgMsg)
                {
                    return true;
                }
                else if (IsFormClosed) {
                    return false;
                }
            }
		}

              /// <summary>
              /// Clears the reply flag before writing so a reply to an earlier request cannot
              /// satisfy the next wait.
              /// </summary>
              private void SendDataFrame()
		{
            TxPos = 0;
            SmLnkPkgMsg = false;
            writeMsg();
        }

        /// <summary>
        /// Encodes a frame: 0xAA sync, address 0x12, size, payload, then an 8-bit sum of address,
        /// size and payload. Any 0xAA after the sync is sent twice. Example: payload 00 with size 1
        /// gives AA 12 01 00 13 and returns 5.
        /// </summary>
        private int ConstructTxDataFrame(Byte[] Buffer, Byte size)
        {
            int i = 0;
            int position = 0;
            Byte chksum = 0;
            TxBuffer[position++] = 0xAA;
            TxBuffer[position++] = 0x12;
            TxBuffer[position++] = size;
            // A size of 0xAA is doubled like any other byte after the sync.
            if (size == 0xaa)
                TxBuffer[position++] = 0xaa;

            // The checksum leaves out the sync byte and counts each escaped byte once.
            chksum += 0x12;
            chksum += size;

            for (i = 0; i < size; i++)
            {
                TxBuffer[position++] = Buffer[i];
                chksum += Buffer[i];
                if (Buffer[i] == 0xaa)
                    TxBuffer[position++] = 0xaa;
            }
            TxBuffer[position++] = chksum;
            if (chksum == 0xaa)
                TxBuffer[position++] = 0xaa;
            return position;
        }

        /// <summary>
        /// Parses one received byte. An odd count in a run of 0xAA swallows the byte, and an even
        /// count passes the second 0xAA through as data. Example: AA 21 02 E1 00 04 leaves E1 00 in
        /// RxBuffer; 0x21 + 0x02 + 0xE1 + 0x00 = 0x104, truncated to 0x04, matches, so the flag is
        /// set.
        /// </summary>
        private void RxDataProcess(Byte RxByte)
		{
			if (RxByte == 0xAA)     // 两个同步字节不能非常接近
			{
                SyncByteCount++;
                if ((SyncByteCount & 1) == 1)
                {
                    return;
                }
			}
			else
			{
                // A byte after a lone 0xAA starts a new frame at the address state, even in the
                // middle of another frame.
                if ((SyncByteCount & 1) == 1)
                {
                    RxFrameStatus = TRxBytePrsSta.rbpsWaitAddress;
                }
                SyncByteCount = 0;
			}
			switch (RxFrameStatus)
			{
				case TRxBytePrsSta.rbpsWaitAddress:
					FrameAddress = RxByte;
					// Only frames addressed 0x21 are kept; any other address drops back to waiting
					// for sync.
					if ((0x21) == FrameAddress)
					{
						RxFrameStatus = TRxBytePrsSta.rbpsWaitLength;
						RxFrameChkSum = RxByte;
					}
					else
						RxFrameStatus = TRxBytePrsSta.rbpsWaitSync;
                    break;
				case TRxBytePrsSta.rbpsWaitLength:
					RxFrameDataP = 0;
					RxFrameLength = RxByte;
					RxDataCount = RxByte;
					RxFrameChkSum += RxByte;
					RxFrameStatus = TRxBytePrsSta.rbpsWaitData;
					break;
				case TRxBytePrsSta.rbpsWaitData:
					// Data lands in RxBuffer before the checksum is known, so a rejected frame
					// still overwrites it.
					RxBuffer[RxFrameDataP++] = RxByte;
                    RxFrameChkSum += RxByte;
                    if (--RxDataCount == 0)
                        RxFrameStatus = TRxBytePrsSta.rbpsWaitChkSum;
					break;
				case TRxBytePrsSta.rbpsWaitChkSum:
					// A mismatch drops the frame silently, and the wait goes on until its timeout.
					if (RxByte == RxFrameChkSum)
					{
						SmLnkPkgMsg = true;
					}
					RxFrameStatus = TRxBytePrsSta.rbpsWaitSync;
                    break;
                default:
                    break;
			}
		}

        /// <summary>
        /// Write-completion callback. A report whose byte 0 is 0x02 carries a count in byte 1 and
        /// that many frame bytes from byte 2, capped at the buffer length. No new read is started
        /// here, so one read follows each write.
        /// </summary>
        void ReadCompleted(IAsyncResult iResult)
        {
            // A read that failed or ended (charger unplugged) leaves the last report in inputBuff.
            try { isReadCompleted = hidDevice.EndRead(iResult) > 0; } catch (Exception) { isReadCompleted = false; }
            if (isReadCompleted && inputBuff[0] == 0x02)
            {
                isReadCompleted = false;
                for (int i = 2; i < inputBuff[1] + 2 && i < inputBuff.Length; i++)
                {
                    RxDataProcess(inputBuff[i]);
                }
            }
        }

        /// <summary>
        /// Sends one queued command and waits up to WRITE_TIMEOUT; a null packet or any exception
        /// gives false.
        /// </summary>
        public bool write(TCmdPacket tCmdPacket)
        {
            Boolean rtn = false;
            try
            {
                if (tCmdPacket != null)
                {
                    WriteTxFrame(tCmdPacket.bgCMD, tCmdPacket.para);
                    rtn = WaitForDeviceAck(WRITE_TIMEOUT);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return rtn;
        }



        /// <summary>
        /// Fills one output report: byte 0 is report ID 1, byte 1 the count, then up to length
        /// minus 2 bytes from TxBuffer at TxPos. With 65-byte reports, a 138-byte page frame needs
        /// slices of 63, 63 and 12 bytes. Only the first goes out here; the rest are sent when a
        /// write status asks for them.
        /// </summary>
        void writeMsg()
        {
            if (hidDevice == null || hid == null)
                return;

            Int32 i;
            // Zeroing first keeps bytes of the previous report out of the unused tail.
            for (i = 0; i < outputBuff.Length; i++)
                outputBuff[i] = 0x00;      // 全部初始化为0x00            
            outputBuff[0] = 0x01;
            i = 2;
            for (; i < outputBuff.Length ; i++)
            {
                if ((TxPos >= TxLen))
                    break;
                outputBuff[i] = TxBuffer[TxPos++];
            }

            // i - 2 is the number of frame bytes copied, 0 when nothing was left.
            outputBuff[1] = (Byte)(i-2);

            try
            {                
                hidDevice.Flush();
                hidDevice.BeginWrite(outputBuff, 0, outputBuff.Length, new AsyncCallback(WriteCompleted),
                    outputBuff);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Each completed write starts one read of a full input report; with no open device it
        /// returns without reading.
        /// </summary>
        void WriteCompleted(IAsyncResult iResult)
        {
            isWriteCompleted = true;
            if (isWriteCompleted)
            {
                isWriteCompleted = false;
                try
                {
                    if (hidDevice == null || hid == null)
                        return;
                    hidDevice.BeginRead(inputBuff, 0, hid.getInputReportLength(), new AsyncCallback(ReadCompleted),
                         inputBuff);

                }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        #region 更新固件相关

        public BeltazaHidCommunication() {
        }

        /// <summary>
        /// Runs RunUpdateTask on a delegate thread with Completed as its callback. The device must
        /// already be connected, or the first wait times out and the task ends in tsErr.
        /// </summary>
        public void StartUpdateTask()
        {
            LnkFailTimes = 0;
            // The task starts with the flag set; QueryDeviceInfo clears it when it sends.
            SmLnkPkgMsg = true;
            taskState = TaskState.tsStart;
            updateTaskDelegate = new UpdateTaskDelegate(RunUpdateTask);
            asyncResult = updateTaskDelegate.BeginInvoke(Completed, null);
        }


        public delegate void UpdateTaskDelegate();
        private UpdateTaskDelegate updateTaskDelegate;
        private IAsyncResult asyncResult;
        CheckContext checkContext;

        /// <summary>
        /// Runs the update as a chain: each step sends a command and waits, and the reply code left
        /// in RxBuffer[0] picks the step on the next pass. Any exception sets tsErr. The device is
        /// closed at the end in every case, so the next task needs a new connect.
        /// </summary>
        private void RunUpdateTask()
        	{
            try
            {
                QueryDeviceInfo();
                // The loop ends when the last step got no valid reply, the form closes or the task
                // leaves tsStart.
                while ((!isFormClosed) && SmLnkPkgMsg && (taskState == TaskState.tsStart))
				{
					// Cleared before dispatch, so a step that sends nothing ends the loop.
					SmLnkPkgMsg = false;
					switch (RxBuffer[0])
					{						
						case 0xE1:
							AppUpdateCmd();
						break;
						case 0xF1:
							EraseAppCmd();
						break;
						case 0xF3:
							WriteAppCmd();
						break;
						case 0xF5:
							AppCheckSumCmd();
						break;
						case 0xF7:
							WriteAppDataCmd();
						break;
						case 0x20:
							RebootToAppCmd();
						break;
						// Nothing is sent for this code, so the cleared flag ends the loop.
						case 0xFD:
							Console.WriteLine("更新成功");
                            Thread.Sleep(2000);
                            break;
						// Any other reply code aborts the task.
						default:
								throw new Exception("接收数据出错");
					}
				}
            }
            catch (Exception ex)
            {
                taskState = TaskState.tsErr;
                Console.WriteLine(ex.Message);
            }
            finally
            {
                CloseCurHidDev();
            }
		}

        /// <summary>
        /// 设备自检
        /// </summary>
        private void DeviceTestModeCmd()
        {
            // Repeats CheckDeviceState with whatever checkContext holds, as long as replies come
            // back with code 0xFF. Readings are little-endian byte pairs, such as the input
            // voltage from bytes 5 and 6.
            bool doWhile;
            do
            {
                WriteTxFrame(BgCMD.CheckDeviceState);
                WaitForDeviceAck(2000);
                String showString = "输入电压:"+(((RxBuffer[6] << 8) + RxBuffer[5]))+ "\n状态:" + RxBuffer[1] + "   错误代码:" + RxBuffer[2] + "\n温度1:" + RxBuffer[3] + "   温度2:" + RxBuffer[4]
                    + "\n通道1电压:" + (((RxBuffer[8] << 8) + RxBuffer[7]))+ "   通道1电流:" + (((RxBuffer[16] << 8) + RxBuffer[15])) + "\n通道2电压:" + (((RxBuffer[10] << 8) + RxBuffer[9]))+ "   通道2电流:" + (((RxBuffer[18] << 8) + RxBuffer[17]))
                    + "\n通道3电压:" + (((RxBuffer[12] << 8) + RxBuffer[11]))+ "   通道2电流:" + (((RxBuffer[20] << 8) + RxBuffer[19])) + "\n通道4电压:" + (((RxBuffer[14] << 8) + RxBuffer[13])) + "   通道2电流:" + (((RxBuffer[22] << 8) + RxBuffer[21])) + "\n";
                Thread.Sleep(100);
                doWhile = SmLnkPkgMsg && (RxBuffer[0] == 0xFF);
            } while (doWhile);
        }

        /// <summary>
        /// 设备自检
        /// </summary>
        private void DeviceTestCmd()
        {
            // Starts a self-test, then polls with CheckState until byte 1 reads 0x01. A non-zero
            // byte 2 throws with the matching text, and another reply code or a closed form ends
            // the polling. A lost reply throws from the wait.
            checkContext = CheckContext.SelfTest;
            WriteTxFrame(BgCMD.CheckDeviceState);
            WaitForDeviceAck(500);
            while (SmLnkPkgMsg && (RxBuffer[0] == 0xFF))
            {
                SmLnkPkgMsg = false;
                // The flag stays cleared here, so RunUpdateTask's loop stops after this step.
                if (RxBuffer[1] == 0x01)
                        break;
                if (RxBuffer[2] != 0x00) throw new Exception(errorCodeMessages[RxBuffer[2]]);
                
                    checkContext = CheckContext.CheckState;
                    WriteTxFrame(BgCMD.CheckDeviceState);
                    WaitForDeviceAck(2000);
            }
            Console.WriteLine("DeviceTestCmd ok");
        }

        /// <summary>
        /// 写入生产日期
        /// </summary>
        private void WriteProduceDate()
        {
            // Sends the host clock as the production date.
            WriteTxFrame(BgCMD.WriteProduceData);
            WaitForDeviceAck(2000);
        }

        /// <summary>
        /// RunUpdateTask hands the 0xE1 reply to AppUpdateCmd.
        /// </summary>
        private void QueryDeviceInfo()
		{
			WriteTxFrame(BgCMD.QueryDevice);
			WaitForDeviceAck(2000);
		}

		/// <summary>
		/// Matches the query reply against the embedded firmware, handles the date and calibration
		/// markers, then either switches to boot or runs a test. Reply bytes: 1 to 8 device ID, 9
		/// to 12 hardware version, 13 to 16 boot version, 17 to 20 application version. Bytes 31
		/// and 32 read 0xFF when unset, and 33 to 38 hold the date.
		/// </summary>
		private void AppUpdateCmd()
		{
            bool update = true;
            bool produceDate = false;
            Console.WriteLine("设备信息查询成功");

            // check productID 
            if (RxBuffer[1] == 0x41 && RxBuffer[2] == 0x54 && RxBuffer[3] == 0x45)
                produceDate = true;
            // hw
            String DeviceName = "设备名:";
            // Name characters stop at the first zero byte or after 8.
            for (int i = 1; RxBuffer[i] != 0 && i < 9; i++)
            {
                DeviceName += ((char)RxBuffer[i]) + "";
            }
            String ProduceDate = "";
            String HWVersion = "硬件版本:" + RxBuffer[9] + "." + RxBuffer[10] + "." + RxBuffer[11] + "." + RxBuffer[12];
            // boot ver
            String BootVersion = "BOOT版本:" + RxBuffer[13] + "." + RxBuffer[14] + "." + RxBuffer[15] + "." + RxBuffer[16];
            // app ver
            String AppVersion = "APP版本:" + RxBuffer[17] + "." + RxBuffer[18] + "." + RxBuffer[19] + "." + RxBuffer[20];
            // 生产日期
            if (!produceDate && RxBuffer[31] != 0xff)
                ProduceDate = "生产日期:" + RxBuffer[33] + "/" + RxBuffer[34] + "/" + RxBuffer[35] + " " + RxBuffer[36] + ":" + RxBuffer[37] + ":" +
                  RxBuffer[38];

            // 显示固件信息
            Console.WriteLine((DeviceName) + "  " + ProduceDate + "  " + HWVersion + "  " + BootVersion + "  " + AppVersion);

             // 判断设备类型
            	if (ReadFirmwareInfo(FilesResources.Firmware)) {
				// All 8 ID bytes must match the main image. A matching ID with a different
				// hardware major or minor version throws.
				update=false;
				         if (RxBuffer[1] != AppInfoTable.DeviceID0) update=true;
				         if (RxBuffer[2] != AppInfoTable.DeviceID1) update=true;
				         if (RxBuffer[3] != AppInfoTable.DeviceID2) update=true;
				         if (RxBuffer[4] != AppInfoTable.DeviceID3) update=true;
				         if (RxBuffer[5] != AppInfoTable.DeviceID4) update=true;
				         if (RxBuffer[6] != AppInfoTable.DeviceID5) update=true;
				         if (RxBuffer[7] != AppInfoTable.DeviceID6) update=true;
				         if (RxBuffer[8] != AppInfoTable.DeviceID7) update=true;
				
				         // 判断硬件版本
				         if (!update) {
				         	if (RxBuffer[9] != AppInfoTable.HwMajorVersion) update=true;
                            if (RxBuffer[10] != AppInfoTable.HwMinorVersion) update=true;
                            if (update) throw new Exception("硬件版本不匹配");
				         }
				}
                // Reached when the main image failed to load or its ID differed. The alternate
                // image must then match both ID and hardware version, and from here on the later
                // steps write it.
                if (update)
                {
                    if (!ReadFirmwareInfo(FilesResources.FirmwareATE)) throw new Exception("固件校验失败");
                    update = false;
                    if (RxBuffer[1] != AppInfoTable.DeviceID0) update = true;
                    if (RxBuffer[2] != AppInfoTable.DeviceID1) update = true;
                    if (RxBuffer[3] != AppInfoTable.DeviceID2) update = true;
                    if (RxBuffer[4] != AppInfoTable.DeviceID3) update = true;
                    if (RxBuffer[5] != AppInfoTable.DeviceID4) update = true;
                    if (RxBuffer[6] != AppInfoTable.DeviceID5) update = true;
                    if (RxBuffer[7] != AppInfoTable.DeviceID6) update = true;
                    if (RxBuffer[8] != AppInfoTable.DeviceID7) update = true;
                    if (update) throw new Exception("设备信息不匹配");
                    // 判断硬件版本
                    if (RxBuffer[9] != AppInfoTable.HwMajorVersion) update = true;
                    if (RxBuffer[10] != AppInfoTable.HwMinorVersion) update = true;
                    if (update) throw new Exception("硬件版本不匹配");
                }
                // Devices flagged by produceDate, and test mode, skip the calibration and date
                // checks.
                if (!produceDate && this.updateStyle != UpdateStyle.testMode) {
                	if (RxBuffer[32] == 0xff) throw new Exception("设备未校准");
                	// An unset date is written and the device is queried again. The new 0xE1 reply
                	// runs this method once more with the date present, so this pass returns
                	// before the update decision.
                	if (RxBuffer[31] == 0xff) {
                	 	System.Console.WriteLine("写入生产日期");
                		WriteProduceDate();
                    	if (SmLnkPkgMsg && RxBuffer[0] == 0xAD && RxBuffer[1] == 0x00) {
                    	 	 System.Console.WriteLine("写入生产日期,成功");
                    	 	 QueryDeviceInfo();
                    	 } else throw new Exception("写入生产日期,失败");
                    	 return;
                	}
                }

                if (this.updateStyle == UpdateStyle.forceUpdate || (this.updateStyle == UpdateStyle.checkNewVersion && ((isInBoot || (new Version(RxBuffer[17], RxBuffer[18], RxBuffer[19], RxBuffer[20]) <
                 new Version(AppInfoTable.SwMajorVersion, AppInfoTable.SwMinorVersion, AppInfoTable.SwRevisionVersion, AppInfoTable.SwBuildNumber))))))
                {
                    Thread.Sleep(1000);
                    // Forcing applies to one pass only; later passes compare versions.
                    if (this.updateStyle == UpdateStyle.forceUpdate)
                        this.updateStyle = UpdateStyle.checkNewVersion;
                    Console.WriteLine("重启进入BOOT区");
                    WriteTxFrame(BgCMD.AppUpdate);
                    WaitForDeviceAck(2000);
                } 
                else if (this.updateStyle == UpdateStyle.testMode)
                    DeviceTestModeCmd();    //设备自检
                else if (!produceDate && !isInBoot)
                    DeviceTestCmd();
		}

		/// <summary>
		/// Byte 1 of the boot switch reply is a status: 0 proceeds, 1 to 4 abort with a message,
		/// and other values also proceed. A device not yet in boot is reconnected after 2 s, which
		/// repeats the link test and sets isInBoot, before the erase is sent.
		/// </summary>
		private void EraseAppCmd()
		{
            switch (RxBuffer[1])
            {
                case 0x00:
                    break;
                case 0x01:
                    throw new Exception("Device is busy, stop current task and try again.");
                case 0x02:
                case 0x03:
                    throw new Exception("Remove battery and try again.");
                case 0x04:
                    throw new Exception("Wait for self-test completed and try again.");
            }
            if (!isInBoot ) {
            	Thread.Sleep(2000);
            	connect();
            }
            Console.WriteLine("擦除固件数据");
            WriteTxFrame(BgCMD.EraseApp);
            WaitForDeviceAck(5000);
		}

		/// <summary>
		/// Byte 2 of the erase reply must be 0. Pages are written from AppStorageOffset, and each
		/// 0xF5 reply carries a status in byte 6: 0 advances one page, 1 continues or repeats it,
		/// and anything else throws.
		/// </summary>
		private void WriteAppCmd()
		{
			if (RxBuffer[2] == 0x00)
            {
				Console.WriteLine("固件更新中");
				AppUpdateWriteAddress=FileHeadInfo.AppStorageOffset;
				WriteTxFrame(BgCMD.WriteApp);
				WaitForDeviceAck(4000);
                while ((!isFormClosed) && SmLnkPkgMsg && (taskState == TaskState.tsStart))
				{
					if (RxBuffer[0] == 0xF5)
					{
						SmLnkPkgMsg = false;
						switch (RxBuffer[6])
						{
							case 0x00:
								AppUpdateWriteAddress += PAGE_SIZE;                                
                                // Integer percent: with AppSize 16384, after 64 pages the offset
                                // is 8192, and 8192 * 100 / 16384 = 50.
                                progressbarForm.invokeProgress((int)((AppUpdateWriteAddress - FileHeadInfo.AppStorageOffset) * 100 / FileHeadInfo.AppSize));
                                if ((AppUpdateWriteAddress - FileHeadInfo.AppStorageOffset) >= FileHeadInfo.AppSize)
								{
                                    // Sets the flag again so RunUpdateTask sees the 0xF5 still in
                                    // RxBuffer[0] and moves on to AppCheckSumCmd.
                                    SmLnkPkgMsg = true;
									return;
								}
								WriteTxFrame(BgCMD.WriteApp);
								WaitForDeviceAck(2000);
                            break;
							case 0x01:
                                // While the frame is still partly unsent, its next slice goes out.
                                // Only after all of it has gone is the page rebuilt and sent
                                // again.
                                if ( TxPos < TxLen )
                                    writeMsg();
                                else
                                    WriteTxFrame(BgCMD.WriteApp);
                                WaitForDeviceAck(2000);
                            break;
							default:
								throw new Exception("Write the application failed.");
						}
					}
					else
						break;
				}
			}
			else
				throw new Exception("Wipe the application failed.");
		}

		/// <summary>
		/// Sends the word sum of the image; the 0xF7 reply leads to WriteAppDataCmd.
		/// </summary>
		private void AppCheckSumCmd()
		{
			Console.WriteLine("检查校验值是否正确");
			WriteTxFrame(BgCMD.AppCheckSum);
			WaitForDeviceAck(2000);
		}

		/// <summary>
		/// Byte 2 of the checksum reply must be 0. With no data section the device is rebooted at
		/// once. Otherwise data pages go out from DataStorageOffset, where status 5 in byte 1
		/// advances and 4 continues or repeats, as in WriteAppCmd.
		/// </summary>
		private void WriteAppDataCmd()
		{
			if (RxBuffer[2] == 0x00)
            {
				if(FileHeadInfo.DataSize == 0)
                {
					Console.WriteLine("Reboot and run the new application.");
					WriteTxFrame(BgCMD.RebootToApp);	
					WaitForDeviceAck(2000);
				}
				else
                {
					Console.WriteLine("Updating the application data...");
					ExFlashUpdateWriteAddress=FileHeadInfo.DataStorageOffset;
					WriteTxFrame(BgCMD.WriteAppData);
					WaitForDeviceAck(2000);
                    while ((!isFormClosed) && SmLnkPkgMsg && (taskState == TaskState.tsStart))
                    {
						if (RxBuffer[0] == 0x20)
                        {
							SmLnkPkgMsg = false;
							switch (RxBuffer[1])
                            {
								case 0x05:
									ExFlashUpdateWriteAddress += PAGE_SIZE;
									if (((ExFlashUpdateWriteAddress - FileHeadInfo.DataStorageOffset)) >= FileHeadInfo.DataSize)
                                    {
										// The checksum reply stays in RxBuffer with code 0x20,
										// which RunUpdateTask hands to RebootToAppCmd.
										AppDataCheckSumCmd();
										return;
									}
									WriteTxFrame(BgCMD.WriteAppData);
                                    WaitForDeviceAck(2000);
									break;
								case 0x04:
                                    if (TxPos < TxLen)
                                        writeMsg();
                                    else
                                        WriteTxFrame(BgCMD.WriteAppData);
                                    WaitForDeviceAck(2000);
                                    break;
								default:
										throw new Exception("Write the data failed.");
							}
						}
						else
							break;
					}
				}
			}
			else
				throw new Exception("Application verification is failed, update terminated!");
		}
		
		private void AppDataCheckSumCmd()
		{
			Console.WriteLine("Start checking the application data ...");
			WriteTxFrame(BgCMD.AppDataCheckSum);
			WaitForDeviceAck(2000);
		}

		private void RebootToAppCmd()
		{
			// 0x06 is the subcode the data checksum command used; any other byte 1 aborts.
			if (RxBuffer[1] == 0x06)
            {
				Console.WriteLine("Reboot and run the new application.");
				WriteTxFrame(BgCMD.RebootToApp);		
				WaitForDeviceAck(2000);
			}
			else
				throw new Exception("Application data verification is failed, update terminated!");
		}

		/// <summary>
		/// A task that did not fail ends in tsStop, and a failed one stays in tsErr.
		/// </summary>
		private void Completed(IAsyncResult result)
		{
            if (taskState != TaskState.tsErr)
                taskState = TaskState.tsStop;
		}
        #endregion
    #region 固件整理处理

        /// <summary>
        /// Loads Buf as the current image: parses the header, decrypts the rest in place, checks
        /// the word sum and locates the info table. Buf must hold the file as stored, because
        /// decrypting the same array twice XORs it again. Returns false when the sum or table check
        /// fails.
        /// </summary>
        public bool ReadFirmwareInfo(byte[] Buf)
        {
            UpdateFileBuf = Buf;
            FileHeadInfo = (TFileHeadInfo)ByteToStruct(UpdateFileBuf, 0, typeof(TFileHeadInfo));
            DecryptFile(UpdateFileBuf, FileHeadInfo.AppSize + FileHeadInfo.DataSize + (UInt32)Marshal.SizeOf(typeof(TFileHeadInfo)), FileHeadInfo.EncryptionKey, FileHeadInfo.FileCheckSum);
            if (!FirmwareFileCheck(UpdateFileBuf, FileHeadInfo.AppSize + FileHeadInfo.DataSize + (UInt32)Marshal.SizeOf(typeof(TFileHeadInfo))))
                return false;
            else if (!GetFlashHdInfoTab())
            {
                return false;
            }
            else
            {

                String deviceid = "";
                if (AppInfoTable.DeviceID0 != 0)
                    deviceid += ((char)AppInfoTable.DeviceID0)+"";
                if (AppInfoTable.DeviceID1 != 0)
                    deviceid += ((char)AppInfoTable.DeviceID1) + "";
                if (AppInfoTable.DeviceID2 != 0)
                    deviceid += ((char)AppInfoTable.DeviceID2) + "";
                if (AppInfoTable.DeviceID3 != 0)
                    deviceid += ((char)AppInfoTable.DeviceID3) + "";
                if (AppInfoTable.DeviceID4 != 0)
                    deviceid += ((char)AppInfoTable.DeviceID4) + "";
                if (AppInfoTable.DeviceID5 != 0)
                    deviceid += ((char)AppInfoTable.DeviceID5) + "";
                if (AppInfoTable.DeviceID6 != 0)
                    deviceid += ((char)AppInfoTable.DeviceID6) + "";
                if (AppInfoTable.DeviceID7 != 0)
                    deviceid += ((char)AppInfoTable.DeviceID7) + "";

                String info = "D:" + deviceid + "  H:" + AppInfoTable.HwMajorVersion +
                 "." + AppInfoTable.HwMinorVersion + "." + AppInfoTable.HwRevisionVersion + "." + AppInfoTable.HwLayoutNumber + "  S:" + AppInfoTable.SwMajorVersion +
                 "." + AppInfoTable.SwMinorVersion + "." + AppInfoTable.SwRevisionVersion + "." + AppInfoTable.SwBuildNumber;
                return true;
            }
        }

        /// <summary>
        /// Copies size bytes from offset into unmanaged memory and marshals them into a new boxed
        /// struct of type; returns null when the buffer is too short.
        /// </summary>
        public static object ByteToStruct(byte[] bytes, int offset, Type type)
        {
            int size = Marshal.SizeOf(type);
            if (size + offset > bytes.Length)
            {
                return null;
            }
            //分配结构体大小的内存空间
            byte[] bytearray = new byte[size];
            Array.Copy(bytes, offset, bytearray, 0, size);
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将struct放到在分配好的内存空间
            Marshal.Copy(bytearray, 0, structPtr, size);
            //将内存空间转换为目标结构体
            object obj = Marshal.PtrToStructure(structPtr, type);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            return obj;
        }

        /// <summary>
        /// XORs each 32-bit word after the header with a rolling key that starts at Key2 and after
        /// each word becomes (Key2 + Key1) XOR Key1. With Key1 = 1 and Key2 = 1 the words are XORed
        /// with 1, 3, 5, 7 and so on.
        /// </summary>
        private void DecryptFile(Byte[] FileBuf, UInt32 Size, UInt32 Key1, UInt32 Key2)
        {
            UInt32 p;
            Byte[] Buf;
            // Each step reads 4 bytes at i, so the range from the header to Size must end on a
            // word boundary inside the buffer.
            for (int i = Marshal.SizeOf(typeof(TFileHeadInfo)); i < Size; i += 4)
            {
                p = BitConverter.ToUInt32(FileBuf, i);
                p = p ^ Key2;
                Key2 = Key2 + Key1;
                Key2 = Key2 ^ Key1;
                Buf = BitConverter.GetBytes(p);
                for (int j = 0; j < 4; j++) FileBuf[i + j] = Buf[j];
            }
        }

        /// <summary>
        /// Sums the decrypted words after the header with 32-bit wrap-around and compares the
        /// result with FileCheckSum, which also seeded the decryption key.
        /// </summary>
        private bool FirmwareFileCheck(Byte[] FileBuf, UInt32 Size)
        {
            UInt32 CheckSum = 0;
            for (int i = Marshal.SizeOf(typeof(TFileHeadInfo)); i < Size; i += 4)
            {
                CheckSum += BitConverter.ToUInt32(FileBuf, i);
            }
            if (CheckSum != FileHeadInfo.FileCheckSum)
            {
                return false;
            }
            else
                return true;
        }

        private bool GetFlashHdInfoTab()
        {
            // The word at image offset 0x28 is taken as the table's target address; 0 and the
            // erased value are rejected.
            UInt32 AppAdd = BitConverter.ToUInt32(UpdateFileBuf, Marshal.SizeOf(typeof(TFileHeadInfo)) + (int)TARGET_INFO_TAB_VECTOR_ADD);
            if (AppAdd == 0)
                return false;
            else if (AppAdd == APP_DATA_CHECK_NULL)
                return false;
            // Turns the target address into an image offset: with AppStorageOffset 0x1000 and a
            // stored address 0x1200, the table sits at image offset 0x200, file offset 0x220.
            AppAdd -= FileHeadInfo.AppStorageOffset;
            if (AppAdd > FileHeadInfo.AppSize)
                return false;
            AppInfoTable = (TFlashInfoTable)ByteToStruct(UpdateFileBuf, Marshal.SizeOf(typeof(TFileHeadInfo)) + (int)AppAdd, typeof(TFlashInfoTable));
            // The table's size must be at least the header's AppSize.
            if (FileHeadInfo.AppSize > AppInfoTable.AppSize)
                return false;
            // A marked table has its 4-byte marker replaced with 0xFF bytes in UpdateFileBuf, so
            // the image sent and summed carries that value there. An unmarked table must already
            // hold 0xFFFFFFFF.
            if (AppInfoTable.AppDataCheck == APP_DATA_CHECK)
            {
                for (int i = 0; i < 4; i++)
                    UpdateFileBuf[Marshal.SizeOf(typeof(TFileHeadInfo)) + (int)AppAdd + i] = 0xFF;
            }
            else if (AppInfoTable.AppDataCheck != APP_DATA_CHECK_NULL)
                return false;
            return true;
        }
        #endregion
    }

    #endregion

}

/*
 * Finds USB printer interfaces through the Windows Configuration Manager, then opens, writes to,
 * reads from and closes one USB port and one parallel port through two Usbkernel32 controllers.
 * FindUSBPrinter fills mCurrentDevicePath via EnumDevPath, and a LinkUSB overload then opens one
 * of those paths by path, by index or by vendor and product id. When bAutoReadThread is set,
 * linking starts a background thread that keeps reading packets while USBState is true and hands
 * each one to the ReadParam subscribers. USBState and LptState pass straight through to each
 * controller's ConnectStatus, so every state check reads the controller's own flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;


namespace libUsbContorl
{
    public class UsbOperation
    {
        /// <summary>
        /// Reader thread started by BeginRead and kept so CloseUSBPort can abort it; it stays null
        /// until an auto-read link succeeds.
        /// </summary>
        private Thread ReadDataThread;

        #region 属性
        public IntPtr UsbHandle { get; set; }

        /// <summary>
        /// 实际可打印机数量
        /// </summary>
        public int USBPortCount
        {
            get
            {
                // Counts the paths from the last FindUSBPrinter, so valid indexes for LinkUSB(int)
                // run from 0 to this count minus one.
                return mCurrentDevicePath.Count;
            }
        }
        /// <summary>
        /// 查看并口工作状态
        /// </summary>
        public bool LptState
        {
            // Reads and writes the parallel controller's flag directly; this class keeps no copy
            // of the state.
            get { return LptPortCtrl.ConnectStatus; }
            set { LptPortCtrl.ConnectStatus = value; }
        }
        /// <summary>
        /// 查看USB工作状态
        /// </summary>
        public bool USBState
        {
            get { return USBPortCtrl.ConnectStatus; }
            set { USBPortCtrl.ConnectStatus = value; }
        }
        #endregion

        #region 查找USB打印机用的GUID
        /// <summary>
        /// Device interface class GUIDs; within this class EnumDevPath is called only with
        /// GUID_DEVINTERFACE_USBPRINT, from FindUSBPrinter.
        /// </summary>
        private static Guid GUID_DEVINTERFACE_DISK = new Guid(0x53f56307, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_CDROM = new Guid(0x53f56308, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_PARTITION = new Guid(0x53f5630a, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_TAPE = new Guid(0x53f5630b, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_WRITEONCEDISK = new Guid(0x53f5630c, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_VOLUME = new Guid(0x53f5630d, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_MEDIUMCHANGER = new Guid(0x53f56310, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_FLOPPY = new Guid(0x53f56311, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_CDCHANGER = new Guid(0x53f56312, 0xb6bf, 0x11d0, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_STORAGEPORT = new Guid(0x2accfe60, 0xc130, 0x11d2, 0xb0, 0x82, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b);
        private static Guid GUID_DEVINTERFACE_VMLUN = new Guid(0x6f416619, 0x9f29, 0x42a5, 0xb2, 0x0b, 0x37, 0xe2, 0x19, 0xca, 0x02, 0xb0);
        private static Guid GUID_DEVINTERFACE_SES = new Guid(0x1790c9ec, 0x47d5, 0x4df3, 0xb5, 0xaf, 0x9a, 0xdf, 0x3c, 0xf2, 0x3e, 0x48);

        private static Guid WDI_STORAGE_PREDICT_FAILURE_DPS_GUID = new Guid(0xe9f2d03a, 0x747c, 0x41c2, 0xbb, 0x9a, 0x02, 0xc6, 0x2b, 0x6d, 0x5f, 0xcb);
        private static Guid GUID_DEVINTERFACE_HIDDEN_VOLUME = new Guid(0x7f108628, 0x9833, 0x4b3b, 0xb7, 0x80, 0x2c, 0x6b, 0x5f, 0xa5, 0xc0, 0x62);

        private static Guid GUID_DEVINTERFACE_COMPORT = new Guid(0x86e0d1e0, 0x8089, 0x11d0, 0x9c, 0xe4, 0x08, 0x00, 0x3e, 0x30, 0x1f, 0x73);
        private static Guid GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR = new Guid(0x4d36e978, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);
        private static Guid GUID_DEVINTERFACE_SERENUM_USB_BUS_DEVICES = new Guid("36fc9e60-c465-11cf-8056-444553540000");

        private static Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        private static Guid GUID_DEVINTERFACE_USB_HUB = new Guid("F18A0E88-C30C-11D0-8815-00A0C906BED8");

        // 并口打印机
        private static Guid GUID_DEVINTERFACE_PARALLEL = new Guid("97F76EF0-F883-11D0-AF1F-0000F800845C");
        /// <summary>
        /// USB打印机
        /// </summary>
        private static Guid GUID_DEVINTERFACE_USBPRINT = new Guid("28d78fad-5a12-11d1-ae5b-0000f803a8c2");
        #endregion


        #region //---  定义以绝对路径形式表示的设备列表

        /// <summary>
        /// 当前打印机路径
        /// </summary>
        public List<string> mCurrentDevicePath = new List<string>();

        /// <summary>
        /// Holds the result of the last successful EnumDevPath; FindUSBPrinter makes
        /// mCurrentDevicePath refer to this same list object, so clearing one clears the other.
        /// </summary>
        private List<string> DevicePathList = new List<string>();
        #endregion

        #region 读USB代理事件

        public delegate void ReadParamEventHandler(byte[] sParam);

        private ReadParamEventHandler OnReadParamEvent;

        /// <summary>
        /// Subscribers run on the background reader thread, not on the thread that called LinkUSB;
        /// the remove accessor skips the unsubscribe when no handler is attached.
        /// </summary>
        public event ReadParamEventHandler ReadParam
        {
            add
            {
                OnReadParamEvent += value;
            }
            remove
            {
                if (OnReadParamEvent != null)
                {
                    OnReadParamEvent -= value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Two independent controllers, each with its own ConnectStatus, so the USB and parallel
        /// links open and close separately.
        /// </summary>
        private Usbkernel32 USBPortCtrl = new Usbkernel32();
        private Usbkernel32 LptPortCtrl = new Usbkernel32();
        static Mutex mutex;
        /// <summary>
        /// 判断程序是否已经启动
        /// </summary>
        /// <returns></returns>
        static bool CanReaderCreate()
        {
            bool res;
            // Requests initial ownership of a named mutex; res is true only when this call created
            // it, so a second caller gets false, and the static field keeps the mutex referenced.
            mutex = new Mutex(true, "UsbOperationGardetra", out res);
            return res;
        }
        /// <summary>
        /// Predefined registry root handles; the unchecked cast is needed because 0x80000000 and
        /// above do not fit a signed int.
        /// </summary>
        internal static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
        internal static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
        internal static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        internal static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
        internal static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
        internal static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
        internal static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));
        #region 设备操作
        /// <Summary> 
        /// Create a List of the device paths currently on the system 
        /// </summary> 
        private void EnumDevPath(Guid m_guid)
        {
            const uint CR_SUCCESS = 0;
            uint Status;
            uint DeviceIDListSize;
            uint flags = 0;
            // Flags 0 asks for interfaces of devices currently present; the returned size is in
            // characters and covers the whole null-separated list.
            Status = CM_Get_Device_Interface_List_Size(out DeviceIDListSize, ref m_guid, null, flags);

            // If either call fails or the size is zero, DevicePathList is left exactly as it was.
            if ((Status == CR_SUCCESS) && (DeviceIDListSize != 0))
            {
                char[] DeviceInterfaceList = new char[DeviceIDListSize];
                Status = CM_Get_Device_Interface_List(ref m_guid, null, DeviceInterfaceList, (uint)DeviceInterfaceList.Length, flags);
                if (Status == CR_SUCCESS)
                {
                    // The buffer is a multi-string: each path ends in a null and the list ends
                    // with one more, so "A\0B\0\0" splits into "A", "B", "", "" and only A and B
                    // are kept.
                    string overallList = new string(DeviceInterfaceList);
                    string[] deviceList = overallList.Split('\0');
                    // A new list replaces the old reference, so lists handed out earlier keep
                    // their old contents.
                    DevicePathList = new List<string>();
                    for (int i = 0; i < deviceList.Length; i++)
                    {
                        if (deviceList[i] != "")
                            DevicePathList.Add(deviceList[i]);
                    }
                }
            }
        }
        /// <summary>
        /// CharSet.Unicode binds the wide-character entry points, so the buffer holds UTF-16
        /// characters matching the char[] passed in.
        /// </summary>
        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_Interface_List(ref Guid interfaceClassGuid, string deviceID, char[] buffer, uint bufferLength, uint flags);

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_Interface_List_Size(out uint size, ref Guid interfaceClassGuid, string deviceID, uint flags);

        #endregion

        #region 设备控制函数

        public UsbOperation()
        {
        }

        public UsbOperation(bool autoread)
        {
            // Field initializers run before this body, so the constructor argument overrides the
            // default of true.
            bAutoReadThread = autoread;
        }
        public UsbOperation(int SendPackageLen, int RevPackageLen)
        {
            SendPackageLenght = SendPackageLen;
            RevPackageLenght = RevPackageLen;
        }

        public bool bAutoReadThread = true;
        public int SendPackageLenght = 64;
        public int RevPackageLenght = 64;
        /// <summary>
        /// Runs after Open; because USBState reads ConnectStatus, a thread is started only if the
        /// port actually opened, and as a background thread it does not keep the process alive.
        /// </summary>
        private bool BeginRead()
        {
            if (USBState)
            {
                ReadDataThread = new Thread(new ThreadStart(Read));
                ReadDataThread.IsBackground = true;
                ReadDataThread.Start();
                return true;
            }
            return false;
        }

        private void Read()
        {
            // Waits 100 ms before the first read, then polls with a 1 ms pause between reads.
            Thread.Sleep(100);
            while (USBState)
            {
                Thread.Sleep(1);
                // Re-checks after the sleep so the loop ends promptly when CloseUSBPort clears the
                // state mid-sleep.
                if (USBState)
                {
                    try
                    {
                        byte[] recdata = new byte[] { };
                        if (ReadDataFmUSB(ref recdata))
                        {
                            // Raised synchronously on this thread, so a slow subscriber delays the
                            // next read.
                            OnReadParamEvent(recdata);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any exception from the read or from a subscriber is discarded and
                        // polling continues while USBState is true.
                        ex.ToString();
                    }
                }
                else
                {
                    return;
                }
            }
        }
        /// <Summary> 
        /// Search for a device that has the specified interface GUID. 
        /// 搜索指定的机器GUID的接口
        /// </Summary> 
        /// <Returns> 
        /// If a device with the specified GUID is found, true, else false. 
        /// </Returns> 
        public bool FindUSBPrinter()
        {
            //清空打印机列表
            DevicePathList.Clear();
            mCurrentDevicePath.Clear();

            //打印机GUId
            Guid guidUSB = GUID_DEVINTERFACE_USBPRINT;
            //枚举打印机
            EnumDevPath(guidUSB);

            // Shares the enumerated list object rather than copying it; when enumeration fails
            // this is the already cleared list, so the count is zero.
            mCurrentDevicePath = DevicePathList;
            if (mCurrentDevicePath.Count > 0)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region 对外接口
        /// <summary>
        /// 打开实际路径指定的打印机
        /// </summary>
        /// <param name="USBPort">实际路径设备</param>
        /// <returns></returns>
        public bool LinkUSB(string USBPort)
        {
            // Null or empty path clears USBState and returns false without touching the port.
            if ((USBPort == null) ||
                (USBPort == ""))
            {
                USBState = false;
                return USBState;
            }
            USBPortCtrl.Open(USBPort);
            // Starts the reader before USBState is reassigned; the result returned is whatever
            // status Open left on the controller.
            if (bAutoReadThread)
                BeginRead();

            USBState = USBPortCtrl.ConnectStatus;
            return USBState;
        }
        /// <summary>
        /// 根据实际索引值，打开指定的打印机
        /// </summary>
        /// <param name="USBPort">实际索引值</param>
        /// <returns></returns>
        public bool LinkUSB(int USBPort)
        {
            // An index at or past USBPortCount clears USBState and returns false without opening
            // anything.
            if (USBPort >= mCurrentDevicePath.Count)
            {
                USBState = false;
                return USBState;
            }
            LinkUSB(mCurrentDevicePath[USBPort]);
            USBState = USBPortCtrl.ConnectStatus;
            return USBState;
        }
        public bool LinkUSB(int PID, int VID)
        {
            // Note PID comes first in the signature but VID first in the text; VID 0x1A2B and PID
            // 0x00C give "vid_1a2b&pid_000c", and both sides are lowercased before comparing.
            string strsid = string.Format("vid_{0:x4}&pid_{1:x4}", VID, PID);
            foreach (string cuusbpath in mCurrentDevicePath)
            {
                // Every matching path is opened in turn; if none matches, the returned status is
                // whatever the port had before this call.
                if (cuusbpath.ToLower().Contains(strsid.ToLower()))
                    LinkUSB(cuusbpath);
            }

            USBState = USBPortCtrl.ConnectStatus;
            return USBState;
        }
        public bool LinkLPT(string strPort)
        {
            // An empty name returns false and leaves LptState unchanged; any other value goes to
            // Open, whose result sets LptState.
            if (strPort != "")
            {
                if (LptPortCtrl.Open(strPort))
                {
                    LptState = true;
                    return true;
                }
                else
                {
                    LptState = false;
                    return false;
                }
            }
            else
                return false;
        }
        /// <summary>
        /// 发送数据到USB
        /// </summary>
        /// <param name="Senddata">数据</param>
        /// <param name="Sendlength">数据长度</param>
        /// <returns></returns>
        public bool SendData2USB(byte[] Senddata, int Sendlength)
        {
            // Succeeds only when connected, the write call succeeds and the reported count equals
            // Sendlength; writing 60 of 64 bytes returns false.
            if ((USBState == true))
            {
                int NumberOfBytesWritten = 0;

                if (USBPortCtrl.DataWrite(Senddata, (uint)Sendlength, ref NumberOfBytesWritten))
                {
                    if (NumberOfBytesWritten == Sendlength)
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// _读USB
        /// </summary>
        /// <param name="Readata"></param>
        /// <returns></returns>
        private bool ReadDataFmUSB(ref byte[] Readata)
        {
            try
            {
                // Reset first so every failure path, including an exception, leaves the caller an
                // empty array instead of stale data.
                Readata = new byte[] { };

                if ((USBState == true))
                {
                    // Passes RevPackageLenght as the read size; a null result counts as no data
                    // and returns false.
                    Readata = USBPortCtrl.CT_ReadFile(RevPackageLenght);
                    if (Readata != null)
                    {
                        return true;

                    }
                    else
                    {
                        return false;
                    }
                }
                else
                    return false;
            }
            catch
            {
                // Any exception becomes false, so the Read loop simply polls again.
                return false;
            }
        }

        /// <summary>
        /// 发送数据到并口
        /// </summary>
        /// <param name="LptPort">并口</param>
        /// <param name="Senddata">数据</param>
        /// <returns></returns>
        public bool SendData2LPT(string LptPort, byte[] Senddata)
        {
            if ((LptState == true))
            {
                int NumberOfBytesWritten = 0;
                // Sends the whole array, and success needs every byte reported written.
                if (LptPortCtrl.DataWrite(Senddata, (uint)Senddata.Length, ref NumberOfBytesWritten))
                {
                    if (NumberOfBytesWritten == Senddata.Length)
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// 关闭并口
        /// </summary>
        public void CloseLptPort()
        {
            LptPortCtrl.Close();
            LptState = false;
        }
        /// <summary>
        /// 关闭USB端口
        /// </summary>
        public void CloseUSBPort()
        {
            if (ReadDataThread != null)
            {
                // Aborts the reader before closing the port it reads from; clearing USBState
                // afterwards also makes the Read loop condition false.
                ReadDataThread.Abort();
            }
            USBPortCtrl.Close();
            USBState = false;
        }
        #endregion

    }

}

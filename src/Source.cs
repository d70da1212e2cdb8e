/*
 * Wraps a fingerprint COM library for a Windows Forms program. After Init creates the COM objects
 * and lists the readers, callers can enroll fingers into a text-encoded FIR, capture a single FIR,
 * or compare a capture with a stored one at a configurable security level. Enrollment also repacks
 * each finger's two samples into a byte buffer with fixed-size slots. An optional Forms timer
 * polls a reader once a second and raises onFinger with a fresh capture when a finger is present.
 * Main reads slash-prefixed command-line options and passes them to Form1.
 */
using System;
using System.Data.SqlClient;
using NBioBSPCOMLib;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace NBioInterop
{
    /// <summary>
    /// Holds a pair of strings for one enumerated reader; ComVisible(false) keeps the type out of
    /// the COM-exposed surface.
    /// </summary>
    [ComVisible(false)]
    public class NBioDevice
    {
        public string ID = "";
        public string Name = "";
        public NBioDevice(string i_ID, string i_Name)
        {
            this.ID = i_ID;
            this.Name = i_Name;
        }
    }
    public class NBio
    {
        /// <summary>
        /// Raised only from the auto-on timer tick, and only with a non-empty text FIR.
        /// </summary>
        public event _onFinger onFinger;
        public delegate void _onFinger(string CapturedPrint);
        private NBioBSP objNBioBSP;
        private IDevice objDevice;
        private IExtraction objExtraction;
        private IMatching objMatching;
        private IFPData objFPData;

        /// <summary>
        /// Static, so every NBio instance shares one device table; each DetectDevice call clears
        /// and refills it.
        /// </summary>
        private static Dictionary<string,NBioDevice> m_devices = new Dictionary<string,NBioDevice>();

        private byte[] mByteFir;
        private string mTextFir = "";
        private int mTemplateCount;
        private int m_securitylevel = 5;

        /// <summary>
        /// Set only by DetectDevice, so the timer can reach objDevice only after Init has created
        /// it.
        /// </summary>
        private bool m_allow_auto_on = false;

        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            System.Reflection.Assembly result = null;

            string requestedName = args.Name.Split(',')[0];

            System.Reflection.Assembly[] existingAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (System.Reflection.Assembly asm in existingAssemblies)
            {
                if (requestedName == asm.FullName.Split(',')[0])
                {
                    result = asm;
                    break;
                }
            }

            // Null when nothing matches, which leaves the load to fail in the usual way.
            return result;
        }

        /// <summary>
        /// A static constructor runs once per AppDomain, so the resolve handler is attached once no
        /// matter how many NBio objects exist.
        /// </summary>
        static  NBio()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private bool m_AutoOn = false;

        public bool UseAutoOn
        {
            get {
                return m_AutoOn;
            }
            // Setting true starts 1000 ms polling; setting false leaves the timer running, and
            // each tick then returns early.
            set {
                m_AutoOn = value;
                if (m_AutoOn)
                {
                    tmrCheck.Interval = 1000;
                    tmrCheck.Start();
                }
            }
        }

        private System.Windows.Forms.Timer tmrCheck = new System.Windows.Forms.Timer();
        /// <summary>
        /// Only wires the tick handler; Init must still be called before any device method.
        /// </summary>
        public NBio()
        {
            tmrCheck.Tick += new EventHandler(tmrCheck_Tick);
        }

        private void tmrCheck_Tick(object sender, EventArgs e)
        {
            if (!m_AutoOn)
            {
                return;
            }

            if (!this.m_allow_auto_on)
            {
                return;
            }

            // The reader is opened just long enough to read the finger-present flag, then closed
            // again before any capture.
            this.objDevice.Open(255);
            int checkResult = this.objDevice.CheckFinger;
            this.objDevice.Close(255);
            if (checkResult != 0)
            {
                // Stopping the timer keeps further ticks from starting another capture while this
                // one runs; it is restarted afterwards even if the capture failed.
                tmrCheck.Stop();

                // Passing 0 makes Extract use device ID 255 rather than a listed reader.
                string ret = Extract(0);
                if (ret != "" && onFinger != null)
                {
                    onFinger(ret);
                } 
                tmrCheck.Start();
            }
        }

        /// <summary>
        /// After EnrollFir this is the slot buffer built by ConvertFP; after Extract it is the raw
        /// FIR from the extraction object, so the layout depends on which call ran last.
        /// </summary>
        public byte[] ByteFir
        {
            get
            {
                return this.mByteFir;
            }
        }
        public string TextFir
        {
            get
            {
                return this.mTextFir;
            }
        }
        /// <summary>
        /// Two per enrolled finger; only ConvertFP sets it, so Extract leaves the previous count in
        /// place.
        /// </summary>
        public int TemplateCount
        {
            get
            {
                return this.mTemplateCount;
            }
        }
        /// <summary>
        /// Not range-checked here; the value is applied to the library only inside EnrollFir and
        /// VerifyMatch.
        /// </summary>
        public int SecurityLevel
        {
            get
            {
                return this.m_securitylevel;
            }
            set
            {
                this.m_securitylevel = value;
            }
        }

        /// <summary>
        /// Must run before every other method, since each of them dereferences the interfaces taken
        /// from this COM object.
        /// </summary>
        public void Init()
        {
            this.objNBioBSP = new NBioBSPClass();
            this.objDevice = (IDevice)this.objNBioBSP.Device;
            this.objExtraction = (IExtraction)this.objNBioBSP.Extraction;
            this.objMatching = (IMatching)this.objNBioBSP.Matching;
            this.objFPData = (IFPData)this.objNBioBSP.FPData;
            DetectDevice();
        }

        /// <summary>
        /// Returns the number of readers found.
        /// </summary>
        public int DetectDevice()
        {
            m_devices.Clear();
            m_allow_auto_on = false;

            objDevice.Enumerate();
            // Dictionary.Add throws ArgumentException if the enumeration reports the same device
            // ID twice.
            for (int i = 0; i < this.objDevice.EnumCount; i++)
            {
                // The device ID is the key, so two devices of one model (same name) are both kept.
                m_devices.Add(objDevice.get_EnumDeviceID(i).ToString(), new NBioDevice(objDevice.get_EnumDeviceName(i), objDevice.get_EnumDeviceInstance(i).ToString("D2")));

                // Only a reader whose enumerated ID equals 4 enables the auto-on polling.
                if (this.objDevice.get_EnumDeviceID(i) == 4)
                {
                    m_allow_auto_on = true;
                }
                
            }

            return m_devices.Count ;
        }

        /// <summary>
        /// Returns true only when a non-blank text FIR was produced; on success TextFir, ByteFir
        /// and TemplateCount describe the new enrollment.
        /// </summary>
        public bool EnrollFir(string StoredFir, int Device, int MaxFingerForEnroll, Form ParentWindow)
        {
            this.mByteFir = null;
            this.mTextFir = "";
            int deviceID = 255;
            // A positive value is treated as an index into the enumeration and turned into a
            // device ID; zero or negative uses 255.
            if(Device > 0)
            {
                deviceID = objDevice.get_MakeDeviceID(objDevice.get_EnumDeviceNameID(Device), objDevice.get_EnumDeviceInstance(Device));
            }
            else
            {
                deviceID = 255;
            }

            try
            {
                // Whatever reader is already open is closed first, and a failure there ends
                // enrollment before anything is opened.
                this.objDevice.Close(this.objDevice.OpenedDeviceID);
            }
            catch
            {
                return false;
            }
            this.objDevice.Open(deviceID);
            if (objDevice.ErrorCode != 0)
            {
                return false;
            }
            
            this.objExtraction.EnrollSecurityLevel = this.m_securitylevel;
            this.objExtraction.SecurityLevel = this.m_securitylevel;
            this.objExtraction.MaxFingerForEnroll = MaxFingerForEnroll;
            if (ParentWindow != null)
            {
                this.objExtraction.ParentWnd = ParentWindow.Handle.ToInt32();
            }
            try
            {
                // A non-empty StoredFir is handed to Enroll; an empty one enrolls from nothing.
                if (StoredFir != "")
                    this.objExtraction.Enroll(null, StoredFir);
                else
                    this.objExtraction.Enroll(null, null);

            }

            catch (Exception)
            {
                this.objDevice.Close(deviceID);
                return false;
            }
            // Conversion runs before the result is checked, so ByteFir and TemplateCount are
            // refreshed from whatever text FIR the library left.
            this.mTextFir = objExtraction.TextEncodeFIR;
            this.ConvertFP(this.mTextFir);

            this.objDevice.Close(deviceID);
            if (objExtraction.TextEncodeFIR == null)
            {
                return false;
            }
            else if (objExtraction.TextEncodeFIR.Trim().Length > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Exports the text FIR into objFPData and writes each finger's two samples into
        /// consecutive 404-byte slots, each holding tag 2, the finger ID, a sequence number of 1 or
        /// 2, and the sample data from byte 4.
        /// </summary>
        private bool ConvertFP(string TextEncodedFIR)
        {
            // 8080 bytes hold 20 slots of 404, which is two samples for each of up to 10 fingers.
            byte[] byteFir = new byte[8080];

            int FPDataSize = 0;
            int FingerID = 0;
            byte[] FPData = (byte[])this.objFPData.FIR;

            this.objFPData.Export(TextEncodedFIR, 1);

            this.mTemplateCount = (this.objFPData.TotalFingerCount * 2);

            // i advances by 2 and indexes slots, while i / 2 indexes fingers. For the second
            // finger, i = 2: sample 1 goes in the slot at offset 808 with data at 812, and sample
            // 2 goes in the slot at 1212 with data at 1216.
            for (int i = 0; i < this.objFPData.TotalFingerCount * 2; i = i + 2)
            {
                //Fixed Tag
                byteFir[i * 404] = 2;
                //Finger ID
                byteFir[i * 404 + 1] = (byte)this.objFPData.get_FingerID(i / 2);
                //Seq Num
                byteFir[i * 404 + 2] = 1;

                FingerID = objFPData.get_FingerID(i / 2);

                FPDataSize = this.objFPData.get_FPSampleDataSize(FingerID, 0);

                FPData = (byte[])this.objFPData.get_FPData(FingerID, 0);

                System.Array.Copy(FPData, 0, byteFir, (i * 404) + 4, FPDataSize);


                //Fixed Tag
                byteFir[(i + 1) * 404] = 2;
                //Finger ID
                byteFir[(i + 1) * 404 + 1] = (byte)this.objFPData.get_FingerID(i / 2);
                //Seq Num
                byteFir[(i + 1) * 404 + 2] = 2;

                FingerID = objFPData.get_FingerID(i / 2);

                FPDataSize = this.objFPData.get_FPSampleDataSize(FingerID, 1);

                FPData = (byte[])this.objFPData.get_FPData(FingerID, 1);

                System.Array.Copy(FPData, 0, byteFir, ((i + 1) * 404) + 4, FPDataSize);
            }

            this.mByteFir = byteFir;

            return true;
        }

        /// <summary>
        /// Returns the text FIR of one capture, or "" when the device cannot be opened; the device
        /// choice follows the same rule as in EnrollFir.
        /// </summary>
        public string Extract(int Device)
        {
            int DeviceID = 255;
            if (Device > 0)
            {
                DeviceID = objDevice.get_MakeDeviceID(objDevice.get_EnumDeviceNameID(Device), objDevice.get_EnumDeviceInstance(Device));
            }
            else
            {
                DeviceID = 255;
            }

            this.objDevice.Open(DeviceID);
            if (objDevice.ErrorCode != 0)
            {
                return "";
            }

            this.objExtraction.WindowStyle = 1;
            this.objExtraction.Capture(1);

            this.objDevice.Close(DeviceID);
            // TextFir and ByteFir now hold this capture and no longer hold the last enrollment.
            mTextFir = objExtraction.TextEncodeFIR;
            this.mByteFir = (byte[])objExtraction.FIR;

            return objExtraction.TextEncodeFIR;
        }

        /// <summary>
        /// Sets the stored security level on the matcher first, then returns true only when
        /// MatchingResult equals 1.
        /// </summary>
        public bool VerifyMatch(string StoredFir, string ExtractedFir)
        {
            this.objMatching.SecurityLevel = this.m_securitylevel;
            this.objMatching.VerifyMatch(ExtractedFir, StoredFir);

            if (this.objMatching.MatchingResult == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This stops the auto-on timer and drops the references to the COM objects. It does not
        /// close the device.
        /// </summary>
        public void Dispose()
        {
            this.tmrCheck.Stop();
            this.objDevice = null;
            this.objExtraction = null;
            this.objMatching = null;
            this.objFPData = null;
            this.objNBioBSP = null;
        }
    }
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        [STAThread]
        static void Main(string[] args) 
        {


            string Server = "";
            string Login = "";
            string Password ="";
            string SQLDB ="";

            // With no arguments the usage box is shown, but execution continues and Form1 still
            // opens with the default values.
            if (args.Length == 0)
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("Utilização:");
                
                sb.AppendLine("NbioInterop <params>");
                sb.AppendLine(@"/Server:[ServerName]");
                sb.AppendLine(@"/Login:[SQLLogin]");
                sb.AppendLine(@"/Password:[SQLPassword]");
                sb.AppendLine(@"/SQLDatabase:[SQLDataBase]");
                sb.AppendLine(@"/UniqueID:[GUID]");
                sb.AppendLine(@"/MaxFinger:[intMaxFinger]");
                sb.AppendLine(@"/SecurityLevel:[intSecLevel1To9]");

                MessageBox.Show(sb.ToString(), "NBioInterop", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            StringBuilder sb2 = new StringBuilder();

            // The arguments are joined with no separator: "/Server:abc" and "/Login:x" become
            // "/Server:abc/Login:x", so the split on '/' below still separates them, but any value
            // that contains '/' is cut short.
            for (int i = 0; i < args.Length; i++)
            {
                sb2.AppendFormat("{0}", args[i]);
            }

            string UID = "";
            int MaxFinger = 2;
            int SEC = 5;



            string fullparam = sb2.ToString();
            string[] param = fullparam.Split(new char[] { '/' });
            for (int i = 0; i < param.Length; i++)
            {
                // Keys are matched on a lowercased copy, but values are cut from the original
                // text, so "/Server:MyHost" yields "MyHost" with its case kept.
                string pp = param[i].ToLower();
                if (pp.StartsWith("func:"))
                {
                    string func = pp.Substring("func:".Length);
                }
                else if (pp.StartsWith("server:"))
                {
                    Server = param[i].Substring("server:".Length);
                }
                else if (pp.StartsWith("login:"))
                {
                    Login = param[i].Substring("login:".Length);
                }
                else if (pp.StartsWith("password:"))
                {
                    Password = param[i].Substring("password:".Length);
                }
                else if (pp.StartsWith("sqldatabase:"))
                {
                    SQLDB = param[i].Substring("sqldatabase:".Length);
                }
                else if (pp.StartsWith("uniqueid:"))
                {
                    UID = param[i].Substring("uniqueid:".Length);
                }
                else if (pp.StartsWith("maxfinger:"))
                {
                    try
                    {
                        // A non-numeric value falls back to 2; the security level below falls back
                        // to 5 in the same way.
                        MaxFinger = int.Parse(param[i].Substring("maxfinger:".Length));
                    }
                    catch { MaxFinger = 2; }
                }
                else if (pp.StartsWith("securitylevel:"))
                {
                    try
                    {
                        SEC = int.Parse(param[i].Substring("securitylevel:".Length));
                    }
                    catch { SEC = 5; }
                }
            }

            
            // Visual styles must be enabled before the first form is created, so these calls come
            // before Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(Server, Login, Password, SQLDB,UID,SEC,MaxFinger));
        }
    }

}

// Stand-in for the scanner maker's NBioBSP COM SDK (type library NBioBSPCOMLib); no scanner is needed.
// NBIOBSP_DEVICE lists the device-name IDs of the plugged scanners, comma-separated (unset: none).
// Each file in the NBIOBSP_FINGERS folder is a finger lying on the glass: file name = finger ID,
// content = its template.
// A FIR is a list of fingers, each its ID byte and two samples (u16 length + bytes); its text is Base64.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NBioBSPCOMLib
{
    public interface NBioBSP
    {
        object Device { get; }
        object Extraction { get; }
        object Matching { get; }
        object FPData { get; }
    }

    public interface IDevice
    {
        void Enumerate();
        int EnumCount { get; }
        string get_EnumDeviceName(int index);
        int get_EnumDeviceID(int index);
        int get_EnumDeviceNameID(int index);
        int get_EnumDeviceInstance(int index);
        int get_MakeDeviceID(int nameId, int instance);
        void Open(int deviceId);
        void Close(int deviceId);
        int OpenedDeviceID { get; }
        int ErrorCode { get; }
        int CheckFinger { get; }
    }

    public interface IExtraction
    {
        int EnrollSecurityLevel { get; set; }
        int SecurityLevel { get; set; }
        int MaxFingerForEnroll { get; set; }
        int ParentWnd { get; set; }
        int WindowStyle { get; set; }
        void Capture(int purpose);
        void Enroll(object payload, object storedFir);
        object FIR { get; }
        string TextEncodeFIR { get; }
    }

    public interface IMatching
    {
        int SecurityLevel { get; set; }
        void VerifyMatch(object capturedFir, object storedFir);
        int MatchingResult { get; }
    }

    public interface IFPData
    {
        void Export(string textFir, int format);
        int TotalFingerCount { get; }
        int get_FingerID(int index);
        int get_FPSampleDataSize(int fingerId, int sample);
        object get_FPData(int fingerId, int sample);
        object FIR { get; }
    }

    public class NBioBSPClass : NBioBSP
    {
        public NBioBSPClass()
        {
            DeviceClass device = new DeviceClass();
            Device = device;
            Extraction = new ExtractionClass(device);
            Matching = new MatchingClass();
            FPData = new FPDataClass();
        }
        public object Device { get; }
        public object Extraction { get; }
        public object Matching { get; }
        public object FPData { get; }
    }

    static class Fir
    {
        public static SortedDictionary<int, byte[][]> Glass()
        {
            SortedDictionary<int, byte[][]> fingers = new SortedDictionary<int, byte[][]>();
            string folder = Environment.GetEnvironmentVariable("NBIOBSP_FINGERS");
            if (folder != null && Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    int id;
                    if (int.TryParse(Path.GetFileName(file), out id))
                    {
                        byte[] template = File.ReadAllBytes(file);
                        fingers[id] = new byte[][] { template, template };
                    }
                }
            }
            return fingers;
        }

        public static byte[] Encode(SortedDictionary<int, byte[][]> fingers)
        {
            MemoryStream fir = new MemoryStream();
            foreach (KeyValuePair<int, byte[][]> finger in fingers)
            {
                fir.WriteByte((byte)finger.Key);
                foreach (byte[] sample in finger.Value)
                {
                    fir.Write(BitConverter.GetBytes((ushort)sample.Length), 0, 2);
                    fir.Write(sample, 0, sample.Length);
                }
            }
            return fir.ToArray();
        }

        public static SortedDictionary<int, byte[][]> Decode(string text)
        {
            SortedDictionary<int, byte[][]> fingers = new SortedDictionary<int, byte[][]>();
            byte[] fir = string.IsNullOrEmpty(text) ? new byte[0] : Convert.FromBase64String(text);
            for (int pos = 0; pos < fir.Length; )
            {
                int id = fir[pos++];
                byte[][] samples = new byte[2][];
                for (int s = 0; s < 2; s++)
                {
                    int length = BitConverter.ToUInt16(fir, pos);
                    samples[s] = fir.Skip(pos + 2).Take(length).ToArray();
                    pos += 2 + length;
                }
                fingers[id] = samples;
            }
            return fingers;
        }
    }

    public class DeviceClass : IDevice
    {
        private int[] m_enumerated = new int[0];

        private static int[] Plugged()
        {
            string list = Environment.GetEnvironmentVariable("NBIOBSP_DEVICE");
            return list == null ? new int[0] : list.Split(',').Select(int.Parse).ToArray();
        }

        public void Enumerate() { m_enumerated = Plugged(); }
        public int EnumCount => m_enumerated.Length;
        public string get_EnumDeviceName(int index) => "NBioScanner" + get_EnumDeviceNameID(index);
        public int get_EnumDeviceID(int index) => get_MakeDeviceID(get_EnumDeviceNameID(index), get_EnumDeviceInstance(index));
        public int get_EnumDeviceNameID(int index) => index < EnumCount ? m_enumerated[index] : 0;
        // Scanners of one model are numbered 0, 1, ... in the order they are plugged.
        public int get_EnumDeviceInstance(int index) => m_enumerated.Take(index).Count(n => n == get_EnumDeviceNameID(index));
        public int get_MakeDeviceID(int nameId, int instance) => instance << 8 | nameId;

        // 255 opens the first scanner; any ID that is not plugged sets ErrorCode.
        public void Open(int deviceId)
        {
            DeviceClass now = new DeviceClass();
            now.Enumerate();
            int[] plugged = Enumerable.Range(0, now.EnumCount).Select(now.get_EnumDeviceID).ToArray();
            ErrorCode = plugged.Contains(deviceId) || deviceId == 255 && plugged.Length > 0 ? 0 : 1;
            OpenedDeviceID = ErrorCode != 0 ? 0 : deviceId == 255 ? plugged[0] : deviceId;
        }

        public void Close(int deviceId)
        {
            if (deviceId == 255 || deviceId == OpenedDeviceID)
                OpenedDeviceID = 0;
        }

        public int OpenedDeviceID { get; private set; }
        public int ErrorCode { get; private set; }
        public int CheckFinger => Fir.Glass().Count > 0 ? 1 : 0;
    }

    public class ExtractionClass : IExtraction
    {
        private readonly DeviceClass m_device;
        public ExtractionClass(DeviceClass device) { m_device = device; }

        public int EnrollSecurityLevel { get; set; }
        public int SecurityLevel { get; set; }
        public int MaxFingerForEnroll { get; set; }
        public int ParentWnd { get; set; }
        public int WindowStyle { get; set; }
        public object FIR { get; private set; }
        public string TextEncodeFIR => FIR == null ? "" : Convert.ToBase64String((byte[])FIR);

        public void Capture(int purpose)
        {
            SortedDictionary<int, byte[][]> first = new SortedDictionary<int, byte[][]>();
            foreach (KeyValuePair<int, byte[][]> finger in Fir.Glass().Take(1))
                first.Add(finger.Key, finger.Value);
            Keep(first);
        }

        // The fingers on the glass are added to the stored ones, or replace them, up to MaxFingerForEnroll.
        public void Enroll(object payload, object storedFir)
        {
            SortedDictionary<int, byte[][]> glass = Fir.Glass();
            SortedDictionary<int, byte[][]> fingers = Fir.Decode(storedFir as string);
            foreach (KeyValuePair<int, byte[][]> finger in glass)
            {
                if (fingers.ContainsKey(finger.Key) || fingers.Count < MaxFingerForEnroll)
                    fingers[finger.Key] = finger.Value;
            }
            Keep(glass.Count == 0 ? glass : fingers);
        }

        private void Keep(SortedDictionary<int, byte[][]> fingers)
        {
            FIR = m_device.OpenedDeviceID != 0 && fingers.Count > 0 ? Fir.Encode(fingers) : null;
        }
    }

    public class MatchingClass : IMatching
    {
        public int SecurityLevel { get; set; }
        public int MatchingResult { get; private set; }

        /// <summary>
        /// SecurityLevel is never read: a match needs one sample byte-for-byte equal to a stored
        /// one, unlike the SDK's matcher, which scores similarity against the security level.
        /// </summary>
        public void VerifyMatch(object capturedFir, object storedFir)
        {
            List<byte[]> stored = Fir.Decode(storedFir as string).Values.SelectMany(s => s).ToList();
            bool equal = Fir.Decode(capturedFir as string).Values.SelectMany(s => s).Any(c => stored.Any(s => s.SequenceEqual(c)));
            MatchingResult = equal ? 1 : 0;
        }
    }

    public class FPDataClass : IFPData
    {
        private SortedDictionary<int, byte[][]> m_fingers = new SortedDictionary<int, byte[][]>();

        public object FIR { get; private set; }
        /// <summary>
        /// format is ignored and FIR is the same FIR re-encoded, whereas the SDK's Export converts
        /// it to the requested format.
        /// </summary>
        public void Export(string textFir, int format)
        {
            m_fingers = Fir.Decode(textFir);
            FIR = Fir.Encode(m_fingers);
        }
        public int TotalFingerCount => m_fingers.Count;
        public int get_FingerID(int index) => m_fingers.Keys.ElementAt(index);
        public int get_FPSampleDataSize(int fingerId, int sample) => m_fingers[fingerId][sample].Length;
        public object get_FPData(int fingerId, int sample) => m_fingers[fingerId][sample];
    }
}

/*
 * Holds bindable patient data, decodes a fixed 36-byte TCI status block from a pump reply or hex
 * string, and labels library records for lists. PatientInfo raises PropertyChanged for each
 * changed property plus the derived text properties that depend on it, so bound views refresh
 * AgeSex, WeightStr and the sex selectors together. TssTciStatus fills its public fields only
 * through Parse, and either constructor leaves all fields zero when the input length does not fit.
 */
using PpcCtrls;
using System;
using System.ComponentModel;

namespace USP
{
    public class PatientInfo : INotifyPropertyChanged
    {
        #region Property
        double weight;
        public double Weight
        {
            get { return weight; }
            set
            {
                weight = value;
                // WeightStr is derived from Weight, so it is notified too or bound text would stay
                // stale.
                NotifyPropertyChanged("Weight", "WeightStr");
            }
        }

        double height;
        public double Height
        {
            get { return height; }
            set
            {
                height = value;
                NotifyPropertyChanged("Height", "HeightStr");
            }
        }

        int sex;
        public int Sex
        {
            get { return sex; }
            set
            {
                sex = value;
                NotifyPropertyChanged("Sex", "AgeSex","IsMale","IsFemale");
            }
        }

        string name;
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                NotifyPropertyChanged("Name");
            }
        }

        string id;
        public string ID
        {
            get { return id; }
            set
            {
                id = value;
                NotifyPropertyChanged("ID");
            }
        }

        int age;
        public int Age
        {
            get { return age; }
            set
            {
                age = value;
                NotifyPropertyChanged("Age", "AgeSex");
            }
        }

        /// <summary>
        /// Sex 1 shows M, 2 shows F, anything else including the initial 0 shows ?; e.g. Age 42
        /// with Sex 2 gives 42F.
        /// </summary>
        public string AgeSex 
        { get { return Age.ToString() + (Sex == 1 ? "M" : Sex == 2 ? "F" : "?"); } }

        public string WeightStr
        {
            get { return Weight.ToString() + "kg";  }
        }
        public string HeightStr
        {
            get { return Height.ToString() + "cm"; }
        }
        #endregion

        #region Convert
        public bool IsMale
        {
            get { return sex == 1; }
            // Writes the field directly, so false selects 2. Both flags are notified so paired
            // radio buttons stay in step; a sex of 0 reads false for both.
            set { sex=value?1:2; NotifyPropertyChanged("Sex","AgeSex", "IsMale", "IsFemale"); }
        }

        public bool IsFemale
        {
            get { return sex == 2; }
            set { sex = value ? 2 : 1;  NotifyPropertyChanged("Sex", "AgeSex", "IsMale", "IsFemale"); }
        }
        #endregion

        #region Interface
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Raises one event per name in the order given, and none when there is no subscriber.
        /// </summary>
        private void NotifyPropertyChanged(params string[] properties)
        {
            foreach (string p in properties)
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(p));
        }
        #endregion
    }

    /// <summary>
    /// TCI情報
    /// </summary>
    class TssTciStatus
    {
        public ushort TciLibraryVer;
        public byte TciLibraryNo;
        public byte TciHistoryNo;
        public byte Age;
        public byte Sex;
        public byte Height;
        public byte PtStatus;
        public double TargetConc;
        public byte TargetUnit;
        public double DecConc;
        public ushort MaxPlasmaConc;
        public double MaxFlow;
        public double PlasmaConc;
        public double EffectConc;
        public int PlanDecTime;
        public int ElapseTime;
        public double InitInjDose;
        public int InitInjTime;
        public int TciAccumDose;
        public byte TciAccumUnit;

        /// <summary>
        /// Accepts the bare 36-byte block or a reply of at least 87 bytes in which the block starts
        /// at offset 51; other lengths leave every field zero.
        /// </summary>
        public TssTciStatus(byte[] data) // 36byte
        {
            int len = data.Length;
            if (len == 36)
                Parse(data);
            else if (len >= 87)
            {
                byte[] tci = new byte[36];
                System.Array.Copy(data, 51, tci, 0, 36);
                Parse(tci);
            }
        }

        public TssTciStatus(string str)
        {
            // Expects 72 hex digits, two per byte; Convert.ToByte with base 16 throws on a non-hex
            // pair.
            int n = str.Length / 2;
            if (n != 36)
            {
                System.Diagnostics.Trace.WriteLine("TCI情報の 長さが不正です");
                return;
            }
            byte[] data = new byte[n];
            for (int i = 0; i < n; i++)
                data[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
            Parse(data);
        }

        private void Parse(byte[] data)
        {
            // Multi-byte integers are big-endian, e.g. bytes 0x01,0x02 give 0x0102 = 258. Byte 4
            // is skipped by this layout.
            TciLibraryVer = (ushort)((data[0] << 8) | data[1]); // 2
            TciLibraryNo = data[2]; // 1
            TciHistoryNo = data[3];// 1
            Age = data[5]; // 1
            Sex = data[6]; // 1
            Height = data[7]; // 1
            PtStatus = data[8]; // 1
            // Scaled values pass their scale and their raw bytes, in wire order, to Cal.Bin2Dbl.
            TargetConc = Cal.Bin2Dbl(0.01, new byte[] { data[9], data[10] });// 2
            TargetUnit = data[11]; // 1
            DecConc = Cal.Bin2Dbl(0.01, new byte[] { data[12], data[13] }); // 2
            // Stored as an offset from 100, so raw 20 means 120.
            MaxPlasmaConc = (ushort)(data[14] + 100);
            MaxFlow = Cal.Bin2Dbl(0.01, new byte[] { data[15], data[16], data[17] }); // 3
            PlasmaConc = Cal.Bin2Dbl(0.01, new byte[] { data[18], data[19], data[20] }); // 3
            EffectConc = Cal.Bin2Dbl(0.01, new byte[] { data[21], data[22] }); // 2
            // Hour, minute and second bytes become seconds: 1,30,15 gives 3600+1800+15 = 5415.
            PlanDecTime = 3600 * data[23] + 60 * data[24] + data[25];
            ElapseTime = 3600 * data[26] + 60 * data[27] + data[28];
            InitInjDose = Cal.Bin2Dbl(0.1, new byte[] { data[29], data[30] }); // 2
            // Minute and second bytes: 2,5 gives 125 seconds.
            InitInjTime = 60 * data[31] + data[32]; // 2
            TciAccumDose = (data[33] << 8) + data[34];
            TciAccumUnit = data[35];
        }
    } // TssTciStatus

    // ライブラリから来たbyte[]でエージェント情報を
    // ライブラリのIndex表記レコードNo ライブラリ名称 エージェント情報をしあげる
    public class LibAgent
    {
        public ushort LibNo { get; set; }
        public string LibName { get; set; }
        public byte[] LibData { get; set; }

        /// <summary>
        /// Four hex digits then the name, e.g. LibNo 26 and name ABC gives 001A: ABC; ToString
        /// returns the same text for list controls.
        /// </summary>
        public string LibString {  get  { return string.Format("{0:X4}: {1}", LibNo, LibName);  }  }

        public LibAgent() { }
        public override string ToString()
        {
            return LibString;
        }
    }
}

/*
 * Reads and decodes a fixed 14-byte trailer at the end of a firmware image into a target device, a
 * release type, a version and a build date. A PelvotraFWInfo is built either from a file path,
 * whose last 14 bytes GetTailFromFile reads, or from a byte array given directly. Either
 * constructor decodes only when IsValidTail accepts the bytes. Decoding splits byte 2 into two
 * nibbles, turns bytes 5 to 8 into a version string that FWVersion parses, and turns bytes 11 to
 * 13 into an FWBuildDate. The static FWTargetDevice and FWReleaseType classes map the nibble codes
 * to display names.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public class PelvotraFWInfo
    {
        /// <summary>
        /// Holds a version parsed from text such as "3.03A" or "303A" against
        /// Constants.PATTERN_VERSION. ToString always writes the minor part with at least two
        /// digits, so minor 3 prints as "03".
        /// </summary>
        public class FWVersion
        {
            uint _major;                        // 3
            uint _minor;                        // 03
            string _extra;                      // A

            public FWVersion(string versionString)
            {
                Match foo = Regex.Match(versionString, Constants.PATTERN_VERSION, RegexOptions.IgnoreCase);

                // On a failed match the fields keep their defaults: 0, 0 and a null extra.
                if (foo.Success)
                {
                    _major = Convert.ToUInt32(foo.Groups["Major"].Value);
                    _minor = Convert.ToUInt32(foo.Groups["Minor"].Value);
                    _extra = foo.Groups["Extra"].Value;
                }
            }

            /// <summary>
            /// Uses the same pattern and options as the constructor, so true here means the
            /// constructor will set all three fields.
            /// </summary>
            public static bool IsValidVersionString(string versionString)
            {
                Match foo = Regex.Match(versionString, Constants.PATTERN_VERSION, RegexOptions.IgnoreCase);

                if (foo.Success)
                {
                    return true;
                }

                return false;
            }

            public override string ToString()
            {
                return (_major.ToString() + "." + _minor.ToString("D2") + _extra);
            }

            public uint Major { get { return _major; } set { _major = value; } }
            public uint Minor { get { return _minor; } set { _minor = value; } }
            public string Extra { get { return _extra; } set { _extra = value; } }
        }
        /// <summary>
        /// Year, month and day are stored as given, with no range check. ToString joins them with
        /// dashes and no padding, so 23, 5, 7 gives "23-5-7".
        /// </summary>
        public class FWBuildDate
        {
            uint _year;
            uint _month;
            uint _day;
            public FWBuildDate(uint year, uint month, uint day)
            {
                _year = year;
                _month = month;
                _day = day;
            }

            /// <summary>
            /// Expects at least three dash-separated numeric parts, the form ToString writes, so a
            /// string from ToString reads back to the same values.
            /// </summary>
            public FWBuildDate(string buildDate)
            {
                var buildDateParts = buildDate.Split('-');
                _year = Convert.ToUInt32(buildDateParts[0]);
                _month = Convert.ToUInt32(buildDateParts[1]);
                _day = Convert.ToUInt32(buildDateParts[2]);
            }


            public override string ToString()
            {
                return _year.ToString() + "-" + _month.ToString() + "-" + _day.ToString();
            }

            public uint Year { get { return _year; } set { _year = value; } }
            public uint Month { get { return _month; } set { _month = value; } }
            public uint Day { get { return _day; } set { _day = value; } }
        }

        /// <summary>
        /// These codes are the high nibble of tail byte 2. ToString returns an empty string for any
        /// other code, including the 0 left when no tail was decoded.
        /// </summary>
        public static class FWTargetDevice
        {
            public const uint REGULART23 = 1;
            public const uint PREMIUMT23 = 2;
            public const uint POCKET = 3;

            public static string ToString(uint targetDevice)
            {
                if (targetDevice == REGULART23) return "Regular T23";
                if (targetDevice == PREMIUMT23) return "Premium T23";
                if (targetDevice == POCKET) return "Pocket";

                return "";
            }
        }
        /// <summary>
        /// These codes are the low nibble of tail byte 2. Any other value maps to an empty string.
        /// </summary>
        public static class FWReleaseType
        {
            public const uint INTERNAL = 1;
            public const uint PUBLIC = 2;

            public static string ToString(uint releaseType)
            {
                if (releaseType == INTERNAL) return "Internal";
                if (releaseType == PUBLIC) return "Public";

                return "";
            }
        }

        public static class Constants
        {
            /// <summary>
            /// One major digit, an optional dot, exactly two minor digits, and at most one trailing
            /// word character.
            /// </summary>
            public const string PATTERN_VERSION = @"^(?<Major>\d)\.?(?<Minor>\d\d)(?<Extra>\w?)$";
            public const int LENGTH_FW_TAIL = 14;
        }

        private byte[] _fwTail;
        private uint _targetDevice;
        private uint _releaseType;
        private FWVersion _version;
        private FWBuildDate _buildDate;


        /// <summary>
        /// When the tail fails validation nothing is decoded, so TargetDevice and ReleaseType stay
        /// 0, and Version and BuildDate stay null.
        /// </summary>
        public PelvotraFWInfo(string fwTailPath)
        {
            byte[] tail = GetTailFromFile(fwTailPath);
            _fwTail = tail;

            if (IsValidTail())
            {
                decodeTail();
            }
        }

        /// <summary>
        /// Behaves like the path constructor but skips the file read. An invalid array leaves the
        /// same default values.
        /// </summary>
        public PelvotraFWInfo(byte[] fwTail)
        {
            _fwTail = fwTail;

            if (IsValidTail())
            {
                decodeTail();
            }
        }

        /// <summary>
        /// Reads the last 14 bytes (the firmware tail) of a firmware file.
        /// </summary>
        /// <param name="inputFile">Input file.</param>
        public static byte[] GetTailFromFile(String inputFile)
        {
            byte[] tail = new Byte[0];

            if (File.Exists(inputFile))
            {
                using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                {
                    int count;
                    int sum = 0;
                    int fileLength = (int)fs.Length;

                    // A file shorter than the tail keeps the empty array, which is no valid tail.
                    if (fileLength >= PelvotraFWInfo.Constants.LENGTH_FW_TAIL)
                    {
                        tail = new Byte[PelvotraFWInfo.Constants.LENGTH_FW_TAIL];
                        fs.Seek(fileLength - PelvotraFWInfo.Constants.LENGTH_FW_TAIL, SeekOrigin.Begin);
                        // Read may return fewer bytes than asked, so each count moves the write
                        // offset. Once sum reaches 14 the requested length is 0, Read returns 0,
                        // and the loop ends.
                        while ((count = fs.Read(tail, sum, PelvotraFWInfo.Constants.LENGTH_FW_TAIL - sum)) > 0)
                        {
                            sum += count;
                        }
                    }
                }
            }

            return tail;
        }

        public static bool IsValidTail(byte[] tail)
        {
            if (tail.Length != Constants.LENGTH_FW_TAIL)
                return false;

            // The high nibble of byte 2 is the device code and the low nibble is the release type.
            // For example, 0x25 passes this check as device 2 but fails the next one as release
            // type 5.
            if (((tail[2] & 0xF0) >> 4) > 3)
                return false;

            if ((tail[2] & 0x0F) > 0x02)
                return false;

            // Zero passes both the month and day limits, and no per-month day count is checked.
            byte month = tail[12];
            uint day = (uint)tail[13];

            if (month > 12 || day > 31)
                return false;

            // These six bytes must be zero for the tail to count as valid.
            if (tail[0] != 0 || tail[1] != 0 || tail[3] != 0 || tail[4] != 0 || tail[9] != 0 || tail[10] != 0)
                return false;

            return true;
        }

        public bool IsValidTail()
        {
            return IsValidTail(_fwTail);
        }

        /// <summary>
        /// The decoders read fixed indexes up to 13, so they depend on the length check inside
        /// IsValidTail.
        /// </summary>
        private bool decodeTail()
        {
            if (IsValidTail())
            {
                decodeTargetDevice();
                decodeReleaseType();
                decodeVersion();
                decodeBuildDate();

                return true;
            }
            else
            {
                return false;
            }
        }

        private void decodeTargetDevice()
        {
            _targetDevice = (uint)((_fwTail[2] & 0xF0) >> 4);
        }

        private void decodeReleaseType()
        {
            _releaseType = (uint)(_fwTail[2] & 0x0F);
        }

        private void decodeVersion()
        {
            uint major;
            uint minor;
            char[] extra = new char[2];

            major = _fwTail[5];
            minor = _fwTail[6];
            // A zero byte becomes a space so that Trim drops it. For example, bytes 3, 3, 'A', 0
            // build "3.03A " and then "3.03A".
            extra[0] = (_fwTail[7] != 0) ? (char)_fwTail[7] : (char)0x20;
            extra[1] = (_fwTail[8] != 0) ? (char)_fwTail[8] : (char)0x20;

            _version = new FWVersion(major.ToString() + "." + minor.ToString("D2") + new string(extra).Trim());
        }

        private void decodeBuildDate()
        {
            // The year is the raw byte, 0 to 255, with no century added.
            uint year = _fwTail[11];
            uint month = _fwTail[12];
            uint day = _fwTail[13];

            _buildDate = new FWBuildDate(year, month, day);
        }

        /// <summary>
        /// Returns the stored array itself, which may be the empty array GetTailFromFile gives for
        /// a missing or short file.
        /// </summary>
        public byte[] FWTail
        {
            get
            {
                return _fwTail;
            }
        }

        public uint TargetDevice
        {
            get
            {
                return _targetDevice;
            }
        }

        public uint ReleaseType
        {
            get
            {
                return _releaseType;
            }
        }

        public FWVersion Version
        {
            get
            {
                return _version;
            }
        }

        public FWBuildDate BuildDate
        {
            get
            {
                return _buildDate;
            }
        }
    }
}

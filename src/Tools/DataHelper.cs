using System;
using System.Configuration;
using System.Globalization;
using System.Linq.Expressions;
using System.Windows.Media;

namespace WELRALIX_Tools
{
    public class DataHelper
    {
        public static readonly DataHelper Instance = new DataHelper();

        /// <summary>
        /// Reads a two-digit hex string in any case, for example "1C" gives 28.
        /// </summary>
        public static int ConvertHexString2D2(string hex)
        {
            return int.Parse(hex, NumberStyles.HexNumber);
        }

        public string ByteArrayToString(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        public static string GetMemberName<T>(Expression<Func<T>> member)
        {
            return ((MemberExpression)member.Body).Member.Name;
        }

        public static SolidColorBrush ConvertColorString2Brush(string rrggbb)
        {
            return new SolidColorBrush(Color.FromRgb((byte)ConvertHexString2D2(rrggbb.Substring(0, 2)),
                (byte)ConvertHexString2D2(rrggbb.Substring(2, 2)), (byte)ConvertHexString2D2(rrggbb.Substring(4, 2))));
        }

        /// <summary>
        /// The application's own .exe.config, opened once; its appSettings hold the profile.
        /// </summary>
        private static readonly Configuration Config = ConfigurationManager.OpenExeConfiguration(typeof(DataHelper).Assembly.Location);

        public static string LoadAppSettings(string key, string defaultValue)
        {
            KeyValueConfigurationElement setting = Config.AppSettings.Settings[key];
            return setting == null ? defaultValue : setting.Value;
        }

        /// <summary>
        /// Writes the file only when the value differs from the one stored, since the profile is
        /// saved on every timer tick.
        /// </summary>
        public static void SaveAppSettings(string key, string value)
        {
            KeyValueConfigurationCollection settings = Config.AppSettings.Settings;
            if (settings[key] == null)
                settings.Add(key, value);
            else if (settings[key].Value != value)
                settings[key].Value = value;
            else
                return;
            Config.Save(ConfigurationSaveMode.Modified);
        }
    }
}

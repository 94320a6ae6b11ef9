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
        /// The appSettings of the application's own .exe.config, opened anew so a value saved
        /// before is read back.
        /// </summary>
        private static Configuration OpenConfig()
        {
            return ConfigurationManager.OpenExeConfiguration(typeof(DataHelper).Assembly.Location);
        }

        public static string LoadAppSettings(string key, string defaultValue)
        {
            KeyValueConfigurationElement setting = OpenConfig().AppSettings.Settings[key];
            return setting == null ? defaultValue : setting.Value;
        }

        public static void SaveAppSettings(string key, string value)
        {
            Configuration config = OpenConfig();
            KeyValueConfigurationCollection settings = config.AppSettings.Settings;
            if (settings[key] == null)
                settings.Add(key, value);
            else
                settings[key].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
        }
    }
}

using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using ValviVik.CribMaster.Data.Util;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// The kiosk's key/value settings (local table LOCALSETTINGS): the user settings and values the downloader keeps.
    /// </summary>
    public class LocalSettings : WORMapperBusinessBase<LocalSettings>, ISettingsValue
    {
        [Key]
        public string KeyName { get; set; }
        public string String { get; set; }
        public int? Int { get; set; }

        /// <summary>Stores the value under the key at once: numbers as Int, text as String.</summary>
        public static void Set(string key, object value)
        {
            LocalSettings setting = Get(key);
            if (setting == null)
            {
                setting = Create();
                setting.KeyName = key;
            }
            // Only a boxed int goes to Int. A long 5 is stored as the text "5", and GetSetting
            // then returns its default.
            if (value is int)
            {
                // String is left as it was; ToString and GetSetting read Int first.
                setting.Int = (int)value;
            }
            else
            {
                string text = value == null ? null : value.ToString();
                // Int is cleared so a key that turns to text no longer reads as a number. Null or
                // empty text is stored as null.
                setting.Int = null;
                setting.String = string.IsNullOrEmpty(text) ? null : text;
            }
            setting.Save();
        }

        /// <summary>The Int of the key, or defaultValue when there is none.</summary>
        public static int GetSetting(string key, int defaultValue)
        {
            LocalSettings setting = Get(key);
            // A key holding only text, even "5", gives defaultValue.
            return setting != null && setting.Int.HasValue ? setting.Int.Value : defaultValue;
        }

        public override string ToString()
        {
            return string.Format("{0}={1}", KeyName, Int.HasValue ? Int.Value.ToString() : String);
        }
    }

    /// <summary>
    /// An option changed at the kiosk (local table OPTIONCHANGE), queued until the uploader sends it. KeyName is
    /// "option" or "option:cribType".
    /// </summary>
    public class OptionChange : WORMapperBusinessBase<OptionChange>
    {
        [Key]
        public int Id { get; set; }
        public string KeyName { get; set; }
        public int Crib { get; set; }
    }
}

// Stands in for the small types of the ATR hardware layer (ValviVik.ATR.Hardware): tag info, the settings interfaces
// that machine settings classes implement, text to speech and the tag-data encoding.
using System;
using System.Collections.Generic;
using System.Configuration;
using log4net;

namespace ValviVik.ATR.Hardware
{
    /// <summary>One tag seen by a reader.</summary>
    public class RFIDTagInfo
    {
        public string TagNumber { get; set; }
        public string UserData { get; set; }
        public int Reply { get; set; }
        public DateTime FirstSeen { get; set; }
        public bool SeenSinceDoorClosed { get; set; }
        public bool AddedSinceDoorClosed { get; set; }
    }

    public class SettingChoice
    {
        public string ValueDisplay { get; set; }
        public object Value { get; set; }
    }

    public interface ISettingsHelper
    {
        bool IsBrowsable(string propertyName);
        bool IsVisibleCentrally(string propertyName);
        bool IsReadOnly(string propertyName);
        int? GetCribType();
        ApplicationSettingsBase GetCribSettings(int crib, Type machineType);
        ApplicationSettingsBase GetDefaultSettings(Type machineType);
    }

    public interface IProvideSettingsChoices
    {
    }

    public interface ICompositeSettings
    {
        IEnumerable<KeyValuePair<string, ISettingsHelper>> CompositeSettings { get; }
    }

    public interface ITagReaderSetting
    {
        /// <summary>The assembly-qualified type name of the tag reader.</summary>
        string TagReader { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class UsesRfidSettings : Attribute
    {
    }

    public static class Speecher
    {
        public static void Speak(string text)
        {
            LogManager.GetLogger(typeof(Speecher)).Info(text);
        }
    }

    public static class TagData
    {
        /// <summary>Separates part number and serial in a tag's user data.</summary>
        public const char EncodingSeparator = '|';
    }
}

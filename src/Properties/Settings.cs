/*
 * Typed user settings stored through ApplicationSettingsBase: each property reads or writes the
 * base indexer under its own name and casts the stored object to the declared type. Default is one
 * shared instance, created when the type is first used, so every caller sees the same values.
 */
using System.Configuration;

namespace ZalteNo.Properties
{
    /// <summary>
    /// User settings: each change raises PropertyChanged, so the bound host and port text boxes
    /// follow it, and Save keeps the values for the next start.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = new Settings();

        [UserScopedSetting]
        [DefaultSettingValue("www.printcloud.example")]
        public string host
        {
            // The indexer key must match the property name exactly; ApplicationSettingsBase finds
            // the setting by that name and throws SettingsPropertyNotFoundException for an unknown
            // one.
            get { return (string)this["host"]; }
            set { this["host"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("9001")]
        public string port
        {
            get { return (string)this["port"]; }
            set { this["port"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public uint options
        {
            // The cast unboxes, so the stored object must be exactly a uint; the default text "0"
            // is turned into one from the property's declared type.
            get { return (uint)this["options"]; }
            set { this["options"] = value; }
        }

        // Ethernet
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public uint interfaces
        {
            get { return (uint)this["interfaces"]; }
            set { this["interfaces"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int publicCloudNodeIndex
        {
            get { return (int)this["publicCloudNodeIndex"]; }
            set { this["publicCloudNodeIndex"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int audioSolutionIndex
        {
            get { return (int)this["audioSolutionIndex"]; }
            set { this["audioSolutionIndex"] = value; }
        }

        // CloudProtocol.ValmeVia
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public uint cloudProtocol
        {
            get { return (uint)this["cloudProtocol"]; }
            set { this["cloudProtocol"] = value; }
        }
    }
}

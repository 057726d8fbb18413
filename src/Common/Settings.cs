using System;
using System.Reflection;
using Microsoft.Win32;

namespace Common
{
    /// <summary>
    /// Values kept in the registry under Software\ProductName, below it under key when one is
    /// given, in the hive named (HKCU unless the caller says otherwise).
    /// </summary>
    static class Settings
    {
        static string Path(string key)
        {
            string path = @"Software\" + ApplicationAttributes.ProductName;
            return string.IsNullOrEmpty(key) ? path : path + '\\' + key;
        }

        static RegistryKey Root(Hive hive)
        {
            return hive == Hive.HKLM ? Registry.LocalMachine : Registry.CurrentUser;
        }

        /// <summary>
        /// Null when the key or the value is not there.
        /// </summary>
        internal static object Read(string key, string name, Hive hive)
        {
            using (RegistryKey k = Root(hive).OpenSubKey(Path(key)))
                return k == null ? null : k.GetValue(name);
        }

        internal static void Write(string key, string name, object value, RegistryValueKind kind, Hive hive)
        {
            using (RegistryKey k = Root(hive).CreateSubKey(Path(key)))
                k.SetValue(name, value, kind);
        }

        public static int Get(string key, string name, int defaultValue, Hive hive = Hive.HKCU)
        {
            object value = Read(key, name, hive);
            return value is int ? (int)value : defaultValue;
        }

        public static void Set(string key, string name, int value, Hive hive = Hive.HKCU)
        {
            Write(key, name, value, RegistryValueKind.DWord, hive);
        }
    }

    /// <summary>
    /// One named value directly under the product's key. Until it is set, each read returns the
    /// default it was made with; a bool is stored as 0 or 1.
    /// </summary>
    class Setting
    {
        readonly string _Name;
        readonly object _Default;
        readonly Hive _Hive;

        public Setting(string name, object defaultValue, Hive hive = Hive.HKCU)
        {
            _Name = name;
            _Default = defaultValue;
            _Hive = hive;
        }

        object Value
        {
            get { return Settings.Read(null, _Name, _Hive); }
        }

        public bool Bool
        {
            get { return Settings.Get(null, _Name, (bool)_Default ? 1 : 0, _Hive) != 0; }
        }

        public int Int
        {
            get { return Settings.Get(null, _Name, (int)_Default, _Hive); }
        }

        public string String
        {
            get { return Value as string ?? (string)_Default; }
        }

        public byte[] Binary
        {
            get { return Value as byte[] ?? (byte[])_Default; }
        }

        public void Set(bool value)
        {
            Set(value ? 1 : 0);
        }

        public void Set(int value)
        {
            Settings.Set(null, _Name, value, _Hive);
        }

        public void Set(string value)
        {
            Settings.Write(null, _Name, value, RegistryValueKind.String, _Hive);
        }

        public void Set(byte[] value)
        {
            Settings.Write(null, _Name, value, RegistryValueKind.Binary, _Hive);
        }
    }

    static class ApplicationAttributes
    {
        /// <summary>
        /// The AssemblyProduct of the program assembly, which holds this class.
        /// </summary>
        public static string ProductName
        {
            get { return ((AssemblyProductAttribute)Attribute.GetCustomAttribute(typeof(ApplicationAttributes).Assembly, typeof(AssemblyProductAttribute))).Product; }
        }
    }
}

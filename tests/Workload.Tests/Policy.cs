using System;
using Microsoft.Win32;

namespace Workload.Tests
{
    /// <summary>
    /// Sets one value under Software\Citrix\Receiver of a hive for the length of a test, and removes
    /// it again (with the key, where the test made the key).
    /// </summary>
    sealed class Policy : IDisposable
    {
        const string KeyPath = @"Software\Citrix\Receiver";
        readonly RegistryKey m_Hive;
        readonly string m_Name;
        readonly bool m_MadeKey;

        public Policy(RegistryKey hive, string name, object value)
        {
            m_Hive = hive;
            m_Name = name;
            using (RegistryKey existing = hive.OpenSubKey(KeyPath))
            {
                m_MadeKey = existing == null;
            }
            using (RegistryKey key = hive.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            if (m_MadeKey)
            {
                m_Hive.DeleteSubKeyTree(KeyPath, false);
                return;
            }
            using (RegistryKey key = m_Hive.OpenSubKey(KeyPath, true))
            {
                key.DeleteValue(m_Name, false);
            }
        }
    }
}

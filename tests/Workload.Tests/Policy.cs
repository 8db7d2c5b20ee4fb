using System;
using Microsoft.Win32;

namespace Workload.Tests
{
    /// <summary>
    /// Sets one value under the key that the library reads its policies from, in a hive, for the
    /// length of a test, and removes it again (with the keys that the test made).
    /// </summary>
    sealed class Policy : IDisposable
    {
        const string KeyPath = @"Software\Citrix\Receiver";
        readonly RegistryKey m_Hive;
        readonly string m_Name;
        readonly string m_MadeKey;

        public Policy(RegistryKey hive, string name, object value)
        {
            m_Hive = hive;
            m_Name = name;
            foreach (string path in new[] { @"Software\Citrix", KeyPath })
            {
                using (RegistryKey existing = hive.OpenSubKey(path))
                {
                    if (existing == null)
                    {
                        m_MadeKey = path;
                        break;
                    }
                }
            }
            using (RegistryKey key = hive.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            if (m_MadeKey != null)
            {
                m_Hive.DeleteSubKeyTree(m_MadeKey, false);
                return;
            }
            using (RegistryKey key = m_Hive.OpenSubKey(KeyPath, true))
            {
                key.DeleteValue(m_Name, false);
            }
        }
    }
}

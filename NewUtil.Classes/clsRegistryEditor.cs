/*
 * Reads and writes string values under a registry subkey, and scans a key's children for an
 * installed program's version by matching its DisplayName.
 */
using Microsoft.Win32;

namespace NewUtil.Classes
{
    
    public static class clsRegistryEditor
    {
        /// <summary>
        /// A missing subkey or value makes this throw, because OpenSubKey or GetValue then returns
        /// null. A value whose text is blank comes back as an empty string.
        /// </summary>
        public static string GetRegistryKey(RegistryKey hKey, string strHKeyPath, string strKey)
        {
            using (RegistryKey subKey = hKey.OpenSubKey(strHKeyPath))
            {
                return string.IsNullOrWhiteSpace(subKey.GetValue(strKey).ToString()) ? "" : subKey.GetValue(strKey).ToString();
            }
        }
        public static void SetRegistryKey(RegistryKey hKey, string strHKeyPath, string strKey, string strValue)
        {
            // CreateSubKey opens the key for writing, creating it and any missing parents first.
            using (RegistryKey subKey = hKey.CreateSubKey(strHKeyPath))
            {
                subKey.SetValue(strKey, strValue);
            }
        }

        /// <summary>
        /// Returns the DisplayVersion of the first child, in GetSubKeyNames order, whose
        /// DisplayName contains softwareName with a case-sensitive match. That result is null when
        /// the value is absent or not a string, and "" when the base key is missing or nothing
        /// matches.
        /// </summary>
        public static string CheckRegistryKey(RegistryKey baseKey, string subKey, string softwareName)
        {
            using (RegistryKey ntKey = baseKey.OpenSubKey(subKey))
            {
                if (ntKey != null)
                {
                    foreach (string skName in ntKey.GetSubKeyNames())
                    {
                        using (RegistryKey sk = ntKey.OpenSubKey(skName))
                        {
                            if (sk != null)
                            {
                                string strDisplayName = sk.GetValue("DisplayName") as string;
                                if (!string.IsNullOrEmpty(strDisplayName))
                                {
                                    if (strDisplayName.Contains(softwareName))
                                        return sk.GetValue("DisplayVersion") as string;
                                }
                            }
                        }
                    }
                }
            }

            return "";
        }

    }
}

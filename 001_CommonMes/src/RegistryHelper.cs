/*
 * Saves and reads string settings under HKEY_CURRENT_USER\Software\<programName>, one registry
 * value per key. Reads fall back to a caller-given default when the subkey or value is absent.
 */
using Microsoft.Win32;

namespace CommonMes
{
    /// <summary>
    /// 提供了注册表的辅助类
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// 根据指定程序名称保存设置到当前用户注册表中
        /// </summary>
        /// <param name="programName"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void SaveSettings(string programName, string key, string value)
        {
            RegistryKey reg;
            // CreateSubKey opens the subkey for writing and creates it if needed, so the first
            // save for a program also makes its key.
            reg = Registry.CurrentUser.CreateSubKey("Software\\" + programName);
            // A string value is stored as REG_SZ.
            reg.SetValue(key, value);
            reg.Close();
        }

        /// <summary>
        /// 读取当前用户注册表,如果读不到此项,返回缺省值
        /// </summary>
        /// <param name="programName"></param>
        /// <param name="key"></param>
        public static string ReadSettings(string programName, string key, string defaultValue = "")
        {
            // Opens read-only and returns null when the subkey does not exist, which leads
            // straight to the default.
            RegistryKey reg = Registry.CurrentUser.OpenSubKey("Software\\" + programName);
            if (reg != null)
            {
                object obj = reg.GetValue(key);
                reg.Close();
                if (obj != null)
                {
                    // Non-string values come back as text, so a DWORD 1883 is returned as "1883".
                    return obj.ToString();
                }
            }
            // For example, ReadSettings("App", "Port", "1883") with no stored Port value returns
            // "1883".
            return defaultValue;
        }
    }
}

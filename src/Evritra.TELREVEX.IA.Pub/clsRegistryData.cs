/*
 * Static helpers that read, write, delete and look up values and subkeys under the local machine
 * and current user registry hives, taking a value name and a subkey path relative to the hive.
 * Reads and lookups turn any failure into an empty string or false, deletes swallow exceptions,
 * and writes let exceptions reach the caller.
 */
using System;
using Microsoft.Win32;


namespace Evritra.TELREVEX.IA.Pub
{
    public class RegistryData
    {
        public RegistryData() { }

        public static string GetRegistryDataHKLM(string name, string dir)
        {
            try
            {
                RegistryKey rLocalMachine = Registry.LocalMachine;
                RegistryKey OpenKey = rLocalMachine.OpenSubKey(dir, false);
                // A missing subkey (null key) or a missing value (null result) throws here, so
                // both cases come back from the catch as an empty string.
                return OpenKey.GetValue(name).ToString();
            }
            catch
            {
                return "";
            }
        }

        public static string GetRegistryDataHKCU(string name, string dir)
        {
            try
            {
                RegistryKey rCurrentUser = Registry.CurrentUser;
                // The key is opened writable even though it is only read, so a key the user can
                // read but not write also ends in the empty-string result.
                RegistryKey OpenKey = rCurrentUser.OpenSubKey(dir, true);
                return OpenKey.GetValue(name).ToString();
            }
            catch
            {
                return "";
            }
        }

        public static void WriteRegistryHKLM(string name, string keyValue, string dir)
        {
            RegistryKey rLocalMachine = Registry.LocalMachine;
            // CreateSubKey opens the key if it exists and creates any missing path otherwise;
            // there is no try block, so permission or I/O errors propagate.
            RegistryKey CreateKey = rLocalMachine.CreateSubKey(dir);
            CreateKey.SetValue(name, keyValue);
        }

        public static void WriteRegistryHKCU(string name, string keyValue, string dir)
        {
            RegistryKey rCurrentUser = Registry.CurrentUser;
            RegistryKey CreateKey = rCurrentUser.CreateSubKey(dir);
            CreateKey.SetValue(name, keyValue);
        }

        public static void DeleteRegistryHKLM(string name, string dir)
        {
            try
            {
                RegistryKey rLocalMachine = Registry.LocalMachine;
                RegistryKey OpenKey = rLocalMachine.OpenSubKey(dir, true);

                // Checking the existing names first means a value that isn't there is simply left
                // alone instead of being passed to DeleteValue.
                String[] names = OpenKey.GetValueNames();
                // Loop through the array and delete the matching name.
                foreach (string s in names)
                {
                    if (s == name)
                    {
                        OpenKey.DeleteValue(name);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing subkey, is absorbed here; the caller gets no
                // signal that nothing was deleted.
                string exStr = ex.Message;
            }
        }

        public static void DeleteRegistryHKCU(string name, string dir)
        {
            try
            {
                RegistryKey rCurrentUser = Registry.CurrentUser;
                RegistryKey OpenKey = rCurrentUser.OpenSubKey(dir, true);

                String[] names = OpenKey.GetValueNames();
                // Loop through the array and delete the matching name.
                foreach (string s in names)
                {
                    if (s == name)
                    {
                        OpenKey.DeleteValue(name);
                    }
                }
            }
            catch (Exception ex)
            {
                string exStr = ex.Message;
            }
        }

        public static void DeleteRegistryAllHKLM(string dir)
        {
            try
            {
                RegistryKey rLocalMachine = Registry.LocalMachine;
                RegistryKey OpenKey = rLocalMachine.OpenSubKey(dir, true);

                // Only the values of the key are removed; its subkeys and the key itself remain.
                String[] names = OpenKey.GetValueNames();
                // Loop through the array and delete all names.
                foreach (string s in names)
                {
                    OpenKey.DeleteValue(s);
                }
            }
            catch (Exception ex)
            {
                string exStr = ex.Message;
            }
        }

        public static bool FindRegistryKeyHKLM(string name, string dir)
        {
            try
            {
                bool findFlag = false;
                RegistryKey rLocalMachine = Registry.LocalMachine;
                RegistryKey OpenKey = rLocalMachine.OpenSubKey(dir, false);
                String[] subkeyNames;
                // This searches subkey names, not value names, and compares them with
                // case-sensitive string equality.
                subkeyNames = OpenKey.GetSubKeyNames();
                foreach (string subkeyName in subkeyNames)
                {
                    if (subkeyName == name)
                    {
                        findFlag = true;
                        return findFlag;
                    }
                }
                return findFlag;
            }
            catch
            {
                // A missing parent key lands here as well, so false covers both "not found" and
                // "could not be read".
                return false;
            }
        }
    }


}

/*
 * Runs one round trip through RegistryHelper under a single current-user key and prints each
 * result. The return values of TryGetData are ignored, so a failed read would print the out
 * defaults instead. The values are deleted at the end, but nothing here removes the key itself.
 */
using Com.Absolute.PS.CustomInstaller;
using System;

namespace Example
{
    /// <summary>
    /// Writes a string and a DWord value with RegistryHelper, reads and checks them, then deletes them.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            string key = @"HKEY_CURRENT_USER\Software\CustomInstallerExample";

            RegistryHelper.WriteToRegistryKey(key, "Name", "example");
            RegistryHelper.WriteToRegistryKey(key, "Count", 5, RegistryType.DWord);
            Console.WriteLine("wrote Name = example (String) and Count = 5 (DWord) under " + key);

            RegistryHelper.TryGetData(key, "Name", out string name);
            RegistryHelper.TryGetData(key, "Count", out int count);
            Console.WriteLine("read Name: " + name + ", Count: " + count);

            Console.WriteLine("Name exists: " + RegistryHelper.KeyExists(key, "Name"));
            Console.WriteLine("Count is 5: " + RegistryHelper.KeyExists(key, "Count", 5));
            // The out overload hands back the stored data even when the data does not match, so
            // this prints False with "example".
            Console.WriteLine("Name is \"other\": " + RegistryHelper.KeyExists(key, "Name", "other", out string actual) + " (found \"" + actual + "\")");

            Console.WriteLine("deleted Name: " + RegistryHelper.TryDeleteValue(key, "Name"));
            // This runs after the delete, so it is expected to print False.
            Console.WriteLine("Name exists: " + RegistryHelper.KeyExists(key, "Name"));
            Console.WriteLine("deleted Count: " + RegistryHelper.TryDeleteValue(key, "Count"));
        }
    }
}

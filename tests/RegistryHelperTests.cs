/*
 * Exercises RegistryHelper against the real current-user hive. The tests cover writing with an
 * inferred or given type, reading as a string or int, checks on key, value and data, the
 * "(Default)" name, deleting values, and splitting a path into hive and subkey. xUnit builds a new
 * instance for each test, so every test gets a fresh GUID subkey. Results are often read back
 * directly through Microsoft.Win32.Registry, so the stored kind and data are seen apart from the
 * helper.
 */
using Com.Absolute.PS.CustomInstaller;
using Microsoft.Win32;
using System;
using System.Reflection;
using Xunit;

namespace CustomInstaller.Tests
{
    /// <summary>
    /// RegistryHelper's public calls on the current user's hive; each
    /// test works under a key of its own and removes it afterwards.
    /// </summary>
    public class RegistryHelperTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the subkey unique for each instance, so tests never see each other's
        /// values.
        /// </summary>
        readonly string subKey = @"Software\CustomInstallerTests\" + Guid.NewGuid().ToString("N");
        readonly string key;

        public RegistryHelperTests()
        {
            // key is the full path form that RegistryHelper takes, and subKey is the relative form
            // that Registry.CurrentUser takes.
            key = @"HKEY_CURRENT_USER\" + subKey;
        }

        public void Dispose()
        {
            // This removes the whole shared parent and not just this test's subkey; passing false
            // means a parent that is already gone raises no exception.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CustomInstallerTests", false);
        }

        [Fact]
        public void WritesWithTheTypeTakenFromTheDataOrGiven()
        {
            RegistryHelper.WriteToRegistryKey(key, "Name", "text");
            // The data is the string "7", but the DWord type makes it stored as the integer 7,
            // which is what the asserts below check.
            RegistryHelper.WriteToRegistryKey(key, "Count", "7", RegistryType.DWord);

            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(subKey))
            {
                Assert.Equal("text", rk.GetValue("Name"));
                Assert.Equal(RegistryValueKind.String, rk.GetValueKind("Name"));
                Assert.Equal(7, rk.GetValue("Count"));
                Assert.Equal(RegistryValueKind.DWord, rk.GetValueKind("Count"));
            }
        }

        [Fact]
        public void ReadsAsStringOrInt()
        {
            // No type is given for an int here; the value is then read back both as "42" and as
            // 42.
            RegistryHelper.WriteToRegistryKey(key, "Count", 42);

            Assert.True(RegistryHelper.TryGetData(key, "Count", out string text));
            Assert.Equal("42", text);
            Assert.True(RegistryHelper.TryGetData(key, "Count", out int number));
            Assert.Equal(42, number);

            // A missing value gives false, with null or 0 left in the out parameter.
            Assert.False(RegistryHelper.TryGetData(key, "Missing", out text));
            Assert.Null(text);
            Assert.False(RegistryHelper.TryGetData(key, "Missing", out number));
            Assert.Equal(0, number);
        }

        [Fact]
        public void ReadingAnIntFailsForDataThatIsNotANumber()
        {
            RegistryHelper.WriteToRegistryKey(key, "Name", "text");

            // String data that is not a number makes the int read fail with 0 rather than throw.
            Assert.False(RegistryHelper.TryGetData(key, "Name", out int number));
            Assert.Equal(0, number);
        }

        [Fact]
        public void ChecksKeyValueAndData()
        {
            // Asking about a missing key answers false and, as the next line shows, does not
            // create the key.
            Assert.False(RegistryHelper.KeyExists(key));
            Assert.Null(Registry.CurrentUser.OpenSubKey(subKey));

            RegistryHelper.WriteToRegistryKey(key, "Name", "text");
            RegistryHelper.WriteToRegistryKey(key, "Count", 5, RegistryType.DWord);

            Assert.True(RegistryHelper.KeyExists(key));
            Assert.True(RegistryHelper.KeyExists(key, "Name"));
            Assert.False(RegistryHelper.KeyExists(key, "Missing"));
            Assert.True(RegistryHelper.KeyExists(key, "Name", "text"));
            Assert.False(RegistryHelper.KeyExists(key, "Missing", "text"));
            Assert.True(RegistryHelper.KeyExists(key, "Count", 5));
            // The value exists, but stored 5 compared with 6 still gives false.
            Assert.False(RegistryHelper.KeyExists(key, "Count", 6));
            Assert.True(RegistryHelper.KeyExists(key, "Name", "text", out string actual));
            Assert.Equal("text", actual);
        }

        [Fact]
        public void DataAreComparedAsTheirStringForm()
        {
            RegistryHelper.WriteToRegistryKey(key, "Count", 5, RegistryType.DWord);

            // A DWord of 5 matches the string "5", so data are compared by their string form.
            Assert.True(RegistryHelper.KeyExists(key, "Count", "5"));
        }

        [Fact]
        public void CheckingDataHandsBackTheStoredDataWhenItDoesNotMatch()
        {
            RegistryHelper.WriteToRegistryKey(key, "Name", "text");

            // On a mismatch the out parameter still holds the stored "text"; for a missing value
            // it is null.
            Assert.False(RegistryHelper.KeyExists(key, "Name", "other", out string actual));
            Assert.Equal("text", actual);
            Assert.False(RegistryHelper.KeyExists(key, "Missing", "other", out actual));
            Assert.Null(actual);
        }

        [Fact]
        public void DefaultNamesTheUnnamedValue()
        {
            // "(Default)" maps to the key's unnamed value, which is read back below with
            // GetValue(null).
            RegistryHelper.WriteToRegistryKey(key, "(Default)", "unnamed");
            Assert.True(RegistryHelper.KeyExists(key, "(Default)", "unnamed"));
            // The second write replaces the string with a DWord under the same unnamed value.
            RegistryHelper.WriteToRegistryKey(key, "(Default)", 3, RegistryType.DWord);

            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(subKey))
            {
                Assert.Equal(3, rk.GetValue(null));
            }
            Assert.True(RegistryHelper.KeyExists(key, "(Default)"));
            Assert.True(RegistryHelper.KeyExists(key, "(Default)", 3));
            Assert.True(RegistryHelper.TryGetData(key, "(Default)", out string text));
            Assert.Equal("3", text);
        }

        [Fact]
        public void DeletesAValue()
        {
            RegistryHelper.WriteToRegistryKey(key, "Name", "text");

            Assert.True(RegistryHelper.TryDeleteValue(key, "Name"));
            Assert.False(RegistryHelper.KeyExists(key, "Name"));
            // Deleting a value that is already gone, or deleting from a missing key, still answers
            // true, and the missing key is not created.
            Assert.True(RegistryHelper.TryDeleteValue(key, "Name"));
            Assert.True(RegistryHelper.TryDeleteValue(key + @"\Missing", "Name"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(subKey + @"\Missing"));
        }

        [Fact]
        public void ResolvesAPathToItsHiveViewAndSubkey()
        {
            // Is64BitOperatingSystem is private, so it is reached by reflection and compared with
            // the framework's own answer.
            MethodInfo is64Bit = typeof(RegistryHelper).GetMethod("Is64BitOperatingSystem", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(Environment.Is64BitOperatingSystem, is64Bit.Invoke(null, null));

            Assert.Equal("HKEY_CURRENT_USER", RegistryHelper.GetBaseKey(key).Name);
            Assert.Equal(subKey, RegistryHelper.GetSubKeyString(key));
            // OpenKey gives null until the key exists; once the key is written, it opens with the
            // full path as its name, compared ignoring case.
            Assert.Null(RegistryHelper.OpenKey(key));
            RegistryHelper.WriteToRegistryKey(key, "Name", "text");
            using (RegistryKey rk = RegistryHelper.OpenKey(key))
            {
                Assert.Equal(@"HKEY_CURRENT_USER\" + subKey, rk.Name, ignoreCase: true);
            }
        }

        [Fact]
        public void PathWithNoBackslashOrAnUnknownHiveResolvesToLocalMachine()
        {
            // A path with no backslash gives an empty subkey and the local-machine hive, even when
            // it names HKEY_CURRENT_USER. The short form HKCU is not recognised either and falls
            // back the same way.
            Assert.Equal("", RegistryHelper.GetSubKeyString("HKEY_CURRENT_USER"));
            Assert.Equal("HKEY_LOCAL_MACHINE", RegistryHelper.GetBaseKey("HKEY_CURRENT_USER").Name);
            Assert.Equal("HKEY_LOCAL_MACHINE", RegistryHelper.GetBaseKey(@"HKCU\Software").Name);
        }
    }
}

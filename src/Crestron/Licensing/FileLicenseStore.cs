using System;
using System.IO;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// The default store: one file per key in the user's local application data, so a value
    /// survives a restart. An absent key reads null.
    /// </summary>
    internal sealed class FileLicenseStore : ILicenseStore
    {
        private readonly string _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "EvvoNia");

        public string Get(string key)
        {
            string path = PathOf(key);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Set(string key, string value)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(PathOf(key), value);
        }

        private string PathOf(string key)
        {
            return Path.Combine(_directory, key + ".license");
        }
    }
}

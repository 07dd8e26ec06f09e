/*
 * String key/value storage, read with Get and written with Set.
 */
namespace EvvoNia.Crestron.Licensing
{
    public interface ILicenseStore
    {
        string Get(string key);
        void Set(string key, string value);
    }
}

/*
 * Four license states; Unknown comes first, so default(LicenseVerdict) is Unknown.
 */
namespace EvvoNia.Crestron.Licensing
{
    public enum LicenseVerdict
    {
        Unknown,
        Ok,
        Pending,
        Revoked
    }
}

/*
 * Exposes host identity to licensing code: MAC, instance id, version, type, project.
 */
namespace EvvoNia.Crestron.Licensing
{
    public interface ILicenseHost
    {
        string Mac { get; }
        string InstanceId { get; }
        string SystemVersion { get; }
        string SystemType { get; }
        string ProjectName { get; }
    }
}

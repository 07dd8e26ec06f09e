using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// The host details of this machine: the MAC of its first network adapter, the driver id as
    /// instance, and the operating system's version and type.
    /// </summary>
    public sealed class CrestronLicenseHost : ILicenseHost
    {
        /// <summary>A null project name reads as the machine name.</summary>
        public CrestronLicenseHost(string driverId, string projectName, Action<string> log)
        {
            InstanceId = driverId ?? string.Empty;
            ProjectName = projectName ?? Environment.MachineName;
            Mac = ReadMac(log);
        }

        public string Mac { get; }
        public string InstanceId { get; }
        public string SystemVersion { get { return Environment.OSVersion.Version.ToString(); } }
        public string SystemType { get { return Environment.OSVersion.Platform.ToString(); } }
        public string ProjectName { get; }

        private static string ReadMac(Action<string> log)
        {
            try
            {
                // The first adapter with a six-byte address that is not the loopback; "" when none.
                byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                    .FirstOrDefault(a => a.Length == 6);
                return mac == null ? string.Empty : string.Join(":", mac.Select(b => b.ToString("X2")));
            }
            catch (NetworkInformationException ex)
            {
                log?.Invoke("MAC não lida: " + ex.Message);
                return string.Empty;
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// What the licence server is told about the driver, and where that server is.
    /// </summary>
    public sealed class LicenseConfig
    {
        public string DriverClass { get; set; }
        /// <summary>The store key under which the last verdict is kept.</summary>
        public string PersistKey { get; set; }
        public string DriverVersion { get; set; }
        public string DriverName { get; set; }
        /// <summary>A locale starting with "en" gives English texts; any other gives Portuguese.</summary>
        public string Locale { get; set; }
        /// <summary>Product id to product.</summary>
        public IDictionary<string, LicenseProduct> Products { get; } = new Dictionary<string, LicenseProduct>();

        /// <summary>
        /// The licence server's address, taken from EVVONIA_LICENSE_URL; empty when it is not set.
        /// </summary>
        public string ServerUrl { get; set; } = Environment.GetEnvironmentVariable("EVVONIA_LICENSE_URL") ?? string.Empty;
    }
}

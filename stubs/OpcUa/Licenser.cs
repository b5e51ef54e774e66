// Stand-in for the commercial OPC UA SDK (Opc.UaFx), which can't be had: its static settings.
// The SDK wants a licence key; this stand-in can check none, so every key is refused.

using Opc.Ua;

namespace Opc.UaFx
{
    public static class Licenser
    {
        /// <summary>
        /// Always throws: no key is valid here, so the OPC UA server cannot be licensed.
        /// </summary>
        public static string LicenseKey
        {
            set { throw new ServiceResultException("no licence can be checked here"); }
        }
    }

    public static class OpcCertificateManager
    {
        /// <summary>
        /// Only kept; the stand-in has no certificates.
        /// </summary>
        public static bool AutoCreateCertificate { get; set; }
    }
}

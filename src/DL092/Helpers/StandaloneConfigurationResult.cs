/*
 * Records the outcome of configuring one lock and renders it as an INI-style text section.
 */
using System;
using System.Text;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers
{
    public class StandaloneConfigurationResult
    {
        public String DownloadKey { get; set; }
        public DateTime ConfiguredAt { get; set; }
        public Int32 AddressOfConfiguredLock { get; set; }
        public Int32 ErrorCode { get; set; }
        /// <summary>
        /// Success means an error code of zero; any other value counts as failure.
        /// </summary>
        public Boolean Successful
        {
            get { return ErrorCode == 0; }
        }

        /// <summary>
        /// Emits a section headed by the lock address, such as "[3]", then DownloadKey, Date as 14
        /// digits in yyyyMMddHHmmss order, and State lines.
        /// </summary>
        public override String ToString()
        {
            StringBuilder txtConfig = new StringBuilder();
            txtConfig.AppendLine(String.Format("[{0}]", AddressOfConfiguredLock));
            txtConfig.AppendLine(String.Format("DownloadKey={0}", DownloadKey));
            txtConfig.AppendLine(String.Format("Date={0:yyyyMMddHHmmss}", ConfiguredAt));
            txtConfig.AppendLine(String.Format("State={0}", ErrorCode));
            return txtConfig.ToString();
        }
    }
}

using System.Collections.Generic;

namespace Utilities.Device
{
    /// <summary>
    /// The board's identity from its PAR file and its temperatures; fields not read are empty.
    /// </summary>
    public class ProductInformation
    {
        public string PcbNumber { get; set; } = string.Empty;
        public string SubsysID { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string ProductIdentifier { get; set; } = string.Empty;
        public string Sv2Temperature { get; set; } = string.Empty;
        public List<NameValuePair> FpgaTemperatureList { get; } = new List<NameValuePair>();
        public string OriginalProductInformation { get; set; } = string.Empty;
        public string OemProductInformation { get; set; } = string.Empty;
    }
}

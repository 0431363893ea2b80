/*
 * Groups an ID string, a device name and a barcode list, all starting empty rather than null.
 */
using System.Collections.Generic;

namespace SyneZo.ConnServices.Models
{
    public class UnlockData
    {
        public string Guid { get; set; } = string.Empty;
        public List<string> Barcodes { get; set; } = new List<string>();
        public string DeviceName { get; set; } = string.Empty;
    }
}

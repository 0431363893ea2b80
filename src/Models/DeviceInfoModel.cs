/*
 * Device identity made of a key and a location. The location falls back to a fixed default string
 * when the constructor is given only the key.
 */
namespace SyneZo.ConnServices.Models
{
    public class DeviceInfoModel
    {
        public DeviceInfoModel(string deviceKey,string deviceLocation="青禾厂内")
        {
            this.DeviceKey = deviceKey;
            this.DeviceLocation = deviceLocation;
        }
        public string DeviceKey { get; set; }
        public string DeviceLocation { get; set; }
    }
}

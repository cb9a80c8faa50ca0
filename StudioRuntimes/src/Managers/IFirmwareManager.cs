/*
 * Fetches cloud firmware entries for a minimum device service version and a release type that may
 * be null.
 */
using DeviceLibrary.Models.DTO;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace StudioRuntimes.Managers
{
    public interface IFirmwareManager
    {
        Task<List<CloudFirmware>> FetchCloudFirmware(string minDeviceServiceVersion, ReleaseType? releaseType);
    }
}

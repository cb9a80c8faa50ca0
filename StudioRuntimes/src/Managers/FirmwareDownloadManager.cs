/*
 * Keeps a user firmware folder current with cloud firmware. CheckAndDownloadNewFirmwares asks the
 * firmware manager for cloud firmware and picks the highest version per device id. It downloads
 * each file that is missing or older locally and checks its MD5 checksum before replacing the
 * file. CopyStudioFirmwares seeds the same folder from bundled files without overwriting anything.
 * GetVersion and GetFromFirmwareVersion turn cloud and local versions into System.Version so they
 * compare directly.
 */
using DeviceLibrary.Helpers;
using DeviceLibrary.Models;
using DeviceLibrary.Models.DTO;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace StudioRuntimes.Managers
{
	public static class FirmwareDownloadManager
	{
		/// <summary>
		/// Extracts the first Major.Minor.Patch triple, so text such as "v2.10.3-rc" yields 2.10.3.
		/// </summary>
		private static readonly Regex s_versionRegex = new Regex(@"(?<Major>\d+)\.(?<Minor>\d+)\.(?<Patch>\d+)", RegexOptions.Compiled);

		public static async Task CheckAndDownloadNewFirmwares(ILogger logger, IFirmwareManager firmwareManager, string deviceServiceVersion, string userFirmwareFolderPath)
		{
			try
			{
				var firmwares = await firmwareManager.FetchCloudFirmware(deviceServiceVersion, null);
				// Flattens each cloud firmware into one entry per DeviceVersions id, then keeps
				// the highest version per id. If two firmwares list id A at 1.2.0 and 1.3.0, only
				// the 1.3.0 entry remains.
				var firmwareInfos = firmwares
					.SelectMany(x => x.DeviceVersions.Select(deviceId => new FirmwareInfo(deviceId, GetVersion(x), x)))
					.GroupBy(x => x.DeviceId)
					.Select(x => x.OrderByDescending(f => f.Version).First())
					.ToList();

				// Downloads run concurrently, and each has its own catch, so one failure is logged
				// without stopping the others.
				await Task.WhenAll(firmwareInfos.Select(async (firmwareInfo) =>
					{
						var firmware = firmwareInfo.Firmware;
						var firmwareFilename = $"{firmware.DeviceId:D}-{firmwareInfo.DeviceId}.bin";
						var firmwarePath = Path.Combine(userFirmwareFolderPath, firmwareFilename);
						try
						{
							if (File.Exists(firmwarePath))
							{
								// A local file with an equal or newer version skips the download.
								if (GetFromFirmwareVersion(DeviceLibraryHelper.GetFirmwareVersion(userFirmwareFolderPath, firmwareFilename)) >= firmwareInfo.Version)
								{
									logger.Debug("Firmware file already exists: {FirmwarePath}", firmwarePath);
									return;
								}
							}
							
							using var client = HttpClientHelper.CreateMonoSafeHttpClient();
							using var response = await client.GetAsync(firmware.BinaryUrl);
							response.EnsureSuccessStatusCode();
							
							// Writing to a .tmp file first leaves any existing firmware untouched
							// until the checksum has been compared.
							var firmwarePathTmp = Path.Combine(userFirmwareFolderPath, firmwareFilename + ".tmp");
							string binaryChecksum;
							await using (var stream = await response.Content.ReadAsStreamAsync())
							{
								await using (var fileStream = File.Create(firmwarePathTmp))
								{
									await stream.CopyToAsync(fileStream);

									// Rewinds so the hash covers the bytes just written.
									fileStream.Seek(0, SeekOrigin.Begin); // Start of the file stream
									var md5 = MD5.Create();
									var hash = md5.ComputeHash(fileStream);
									// Formats the hash as lowercase hex without dashes, the form
									// it is compared in against the cloud checksum string.
									binaryChecksum = BitConverter.ToString(hash).Replace("-", "").ToLower();
								}
							}

							if (binaryChecksum == firmware.BinaryChecksum)
							{
								if (File.Exists(firmwarePath))
								{
									File.Delete(firmwarePath);
								}

								File.Move(firmwarePathTmp, firmwarePath);
								logger.Information("Firmware file downloaded: {FirmwarePath}", firmwarePath);
							}
							else
							{
								// On a mismatch the .tmp file stays in place and the previous
								// firmware file is kept.
								logger.Error("Firmware file checksum mismatch: {FirmwarePath} {CloudMD5} {LocalMD5}", firmwarePathTmp, firmware.BinaryChecksum, binaryChecksum);
							}
						}
						catch (Exception e)
						{
							logger.Error(e, "Failed to download firmware file {Filename}", firmwareFilename);
						}
					}));
				
			}
			catch (Exception e)
			{
				// Catches failures from fetching or grouping the cloud list, so callers receive a
				// completed task and the error goes to the log.
				logger.Error(e, "Failed to check and download firmware files");
			}
		}

		public static void CopyStudioFirmwares(string studioFirmwareFolderPath, string userFirmwareFolderPath)
		{
			var firmwares = Directory.EnumerateFiles(studioFirmwareFolderPath);
			foreach (var firmware in firmwares)
			{
				// Skips .meta files and any file already in the user folder, so bundled copies do
				// not overwrite downloaded firmware.
				if (firmware.EndsWith(".meta"))
				{
					continue;
				}

				var destFileName = Path.Combine(userFirmwareFolderPath, Path.GetFileName(firmware));
				if (!File.Exists(destFileName))
				{
					File.Copy(firmware, destFileName);
				}
			}
		}

		public static Version GetFromFirmwareVersion(FirmwareVersion firmwareVersion)
			=> new Version(firmwareVersion.Major, firmwareVersion.Minor, firmwareVersion.Patch);

		public static Version GetVersion(CloudFirmware firmware)
		{
			var match = s_versionRegex.Match(firmware.FirmwareVersion);
			if (match.Success)
			{
				return Version.Parse($"{match.Groups["Major"]}.{match.Groups["Minor"]}.{match.Groups["Patch"]}");
			}

			// With no match the result is Version 0.0, which sorts below any parsed three-part
			// version.
			return new Version();
		}

		private class FirmwareInfo
		{
			public string DeviceId { get; }
			public Version Version { get; }
			public CloudFirmware Firmware { get; }

			public FirmwareInfo(string deviceId, Version version, CloudFirmware firmware)
			{
				DeviceId = deviceId;
				Version = version;
				Firmware = firmware;
			}
		}
	}
}

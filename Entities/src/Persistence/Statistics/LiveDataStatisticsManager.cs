/*
 * Collects live-processing statistics in three tiers: a manager holding worker, input and forward
 * figures plus a per-product table, each product holding an empty-packet count plus a per-device
 * table, and each device holding counters with the latest timestamp for duplicate,
 * sync-incomplete, init, rewind and definition-frame reports. Report calls on the manager route by
 * product ID and device ID, creating missing entries on first use, and each report increments a
 * counter and overwrites the matching latest-time value. Worker and forward figures are replaced
 * by the latest report, while received packets feed a sample counter whose rate is exposed.
 */
using Entities.Helper.Debugging;
using EntityTypes;
using Serilog;
using System.Collections.Concurrent;
using System.Linq;

namespace Entities.Persistence.Statistics
{
    public class LiveDataStatisticsManager
    {
        /// <summary>
        /// Keyed by product ID; entries appear only through GetProduct and are never removed here.
        /// </summary>
        public readonly ConcurrentDictionary<int, LiveProductDataStatistics> productData;
        private readonly ILogger logger;

        //Live Worker statistics
        public int updateRate { get; private set; }
        public int updateProcessingTime { get; private set; }

        //Live input statistics
        public int inputPacketsProcessingTime { get; private set; }
        /// <summary>
        /// Constructed with 100; numberOfInputPackets reads its rate rather than a raw total.
        /// </summary>
        private SamplesCounter inputPacketsCounter = new SamplesCounter(100);
		public int numberOfInputPackets => inputPacketsCounter.rate;

		// Live forward statistics
		public int liveForwardRate { get; private set; }
		public int liveForwardBytesSend { get; private set; }
		public int liveForwardProcessingTime { get; private set; }


        public LiveDataStatisticsManager(ILogger logger)
        {
            productData = new ConcurrentDictionary<int, LiveProductDataStatistics>();
            this.logger = logger.ForContext<LiveDataStatisticsManager>();
        }

        /// <summary>
        /// Product-level only: no device ID is taken for empty packets.
        /// </summary>
        public void ReportEmpty(int productID, TimeLong packetTime)
        {
            GetProduct(productID).ReportEmpty(packetTime);
        }

        /// <summary>
        /// Marks a packet from an userDeviceID as duplicate by adding it to the statistics of the product.
        /// </summary>
        /// <param name="productID"></param>
        /// <param name="userDeviceID"></param>
        /// <param name="packetTime"></param>
        public void ReportDuplicated(int productID, string userDeviceID, TimeLong packetTime)
        {
            GetProduct(productID).ReportDuplicated(userDeviceID, packetTime);
        }

        public void ReportSyncIncomplete(int productID, string userDeviceID, TimeLong packetTime)
        {
            GetProduct(productID).ReportSyncIncomplete(userDeviceID, packetTime);
        }

        /// <summary>
        /// Passes both the packet time and the init duration through the product to the device
        /// record.
        /// </summary>
        public void ReportInitialization(int productID, string userDeviceID, TimeLong packetTime, TimeLong duration)
        {
            GetProduct(productID).ReportInitCall(userDeviceID, packetTime, duration);
        }

        public void ReportTimestampRewind(int productID, string userDeviceID, TimeLong packetTime)
        {
            GetProduct(productID).ReportTimestampRewind(userDeviceID, packetTime);
        }

        public void ReportDefinitionFrame(int productID, string userDeviceID, TimeLong packetTime)
        {
            GetProduct(productID).ReportDefinitionFrame(userDeviceID, packetTime);
        }

        public void ReportWorldUpdate(long timeMS, int evaluationRate)
        {
            // Both values are overwritten, not accumulated, and the long time is narrowed to int
            // by a cast.
            updateProcessingTime = (int)timeMS;
            updateRate = evaluationRate;
        }

        public void ReportReceivedPacket(int count)
        {
            // Adds count to the sample counter instead of storing it, so the exposed value is its
            // rate.
            inputPacketsCounter.IncrementBy(count);
        }

        public void ReportLiveForward(long timeMS, int bytesSend, int evaluationRate)
        {
            liveForwardProcessingTime = (int)timeMS;
            liveForwardBytesSend = bytesSend;
            liveForwardRate = evaluationRate;
        }

        /// <summary>
        /// Check-then-add on a concurrent dictionary: if two threads race, TryAdd lets only one
        /// entry in and the other new object is discarded, so the indexer still returns the single
        /// stored instance. For example the first ReportEmpty for product 7 creates its entry with
        /// zero counts, then increments it to one.
        /// </summary>
        private LiveProductDataStatistics GetProduct(int productID)
        {
            if (!productData.ContainsKey(productID))
            {
                productData.TryAdd(productID, new LiveProductDataStatistics(productID));
            }
            return productData[productID];
        }
    }

    public class LiveDeviceDataStatistics
    {
        public string userDeviceID { get; private set; }

        // Duplicated packets
        public int numberOfDuplicatedPackets { get; private set; }
        /// <summary>
        /// Latest-time fields start at zero and are replaced on each report, so they hold the most
        /// recent packet time reported, not a maximum.
        /// </summary>
        public TimeLong latestDuplicatedPacketTime = TimeLong.zero;

        // Needed data from for Initialization
        public int numberOfSyncIncompelete { get; private set; }
        public TimeLong latestSyncIncompleteTime = TimeLong.zero;

        // Connection initialization
        public int numberOfInit { get; private set; }
        public TimeLong latestInitCallTimeStamp = TimeLong.zero;
        /// <summary>
        /// Holds the duration passed with the most recent init call only.
        /// </summary>
        public TimeLong latestInitCallDuration = TimeLong.zero;

        // Rewind packets
        public int numberOfRewinds { get; private set; }
        public TimeLong latestRewindTimestamp = TimeLong.zero;

        // Definition Frame
        public int numberOfDefinitionFrames { get; private set; }
        public TimeLong latestDefinitionTimestamp = TimeLong.zero;

        public LiveDeviceDataStatistics(string userDeviceID)
        {
            this.userDeviceID = userDeviceID;
        }

        public void ReportDuplicated(TimeLong packetTime)
        {
            numberOfDuplicatedPackets += 1;
            latestDuplicatedPacketTime = packetTime;
        }


        public void ReportSyncIncomplete(TimeLong packetTime)
        {
            numberOfSyncIncompelete += 1;
            latestSyncIncompleteTime = packetTime;
        }

        public void ReportInitCall(TimeLong packetTime, TimeLong callDuration)
        {
            numberOfInit += 1;
            latestInitCallTimeStamp = packetTime;
            latestInitCallDuration = callDuration;
        }

        public void ReportDefinitionFrame(TimeLong packetTime)
        {
            numberOfDefinitionFrames += 1;
            latestDefinitionTimestamp = packetTime;
        }

        public void ReportTimestampRewind(TimeLong packetTime)
        {
            numberOfRewinds += 1;
            latestRewindTimestamp = packetTime;
        }
    }

    public class LiveProductDataStatistics
    {
        /// <summary>
        /// Keyed by device ID string; each product has its own table, so one device ID seen under
        /// two products gets two separate entries.
        /// </summary>
        public readonly ConcurrentDictionary<string, LiveDeviceDataStatistics> deviceData;

        public int productID { get; private set; }

        // Empty packets
        public int numberOfEmptyPackets { get; private set; }
        /// <summary>
        /// Unlike the device timestamps this is a property with a private setter, changed only
        /// through ReportEmpty.
        /// </summary>
        public TimeLong latestEmptyPacketTime { get; private set; } = TimeLong.zero;

        public LiveProductDataStatistics(int productID
            )
        {
            this.productID = productID;
            deviceData = new ConcurrentDictionary<string, LiveDeviceDataStatistics>();
            numberOfEmptyPackets = 0;
        }

        public void ReportEmpty(TimeLong packetTime)
        {
            // Empty packets are counted per product only, with no device breakdown.
            numberOfEmptyPackets += 1;
            latestEmptyPacketTime = packetTime;
        }

        public void ReportDuplicated(string userDeviceID, TimeLong packetTime)
        {
            // Each device-level report here goes through GetDevice, so a first report for an
            // unknown device creates its record with all counts at zero before incrementing.
            var device = GetDevice(userDeviceID);
            device.ReportDuplicated(packetTime);
        }

        public void ReportSyncIncomplete(string userDeviceID, TimeLong packetTime)
        {
            var device = GetDevice(userDeviceID);
            device.ReportSyncIncomplete(packetTime);
        }

        public void ReportInitCall(string userDeviceID, TimeLong packetTime, TimeLong duration)
        {
            var device = GetDevice(userDeviceID);
            device.ReportInitCall(packetTime, duration);
        }

        public void ReportTimestampRewind(string userDeviceID, TimeLong packetTime)
        {
            var device = GetDevice(userDeviceID);
            device.ReportTimestampRewind(packetTime);
        }

        public void ReportDefinitionFrame(string userDeviceID, TimeLong packetTime)
        {
            var device = GetDevice(userDeviceID);
            device.ReportDefinitionFrame(packetTime);
        }

        private LiveDeviceDataStatistics GetDevice(string userDeviceID)
        {
            // Same check-then-TryAdd pattern as the manager's GetProduct: a concurrent duplicate
            // insert is dropped and the indexer returns the stored record.
            if (!deviceData.ContainsKey(userDeviceID))
            {
                deviceData.TryAdd(userDeviceID, new LiveDeviceDataStatistics(userDeviceID));
            }
            return deviceData[userDeviceID];
        }
    }
}

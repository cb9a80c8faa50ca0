/*
 * Turns received face-capture messages into FaceFrame values. Each message is deserialized as a
 * RemoteApiMessage, its payload is deserialized as a FaceFrameDTO, and the DTO is converted
 * according to the sending device. Paired devices are tracked in a dictionary keyed by address
 * text. That dictionary is filled and emptied by pair and unpair events, but only after
 * OnFaceDeviceAppConnected has subscribed to the device. Frames from an unknown address are
 * converted as iPhone frames without extra processing. Results go out through onDataProcessed
 * together with the sender's endpoint.
 */
using System;
using System.Collections.Concurrent;
using Entities.Abstractions.Remote;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Connection.DataTransport;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using EntityTypes.RemoteAPI;


namespace Entities.Connection.Receivers
{
    public class FaceCaptureReceiver : DataReceiver, IDataTransportProcessor<FaceFrame>
    {

        /// <summary>
        /// Per-device strategy: GetFaceFrame chooses the source device tag, and Process adjusts the
        /// frame in place after conversion.
        /// </summary>
        private interface IFaceDeviceApp
        {
            /// <summary>
            /// This method is used for "per device/application type" frame modifiers or post processes such as filters
            /// </summary>
            /// <param name="faceFrame"></param>
            void Process(FaceFrame faceFrame);

            /// <summary>
            /// This method is used to convert the face frame DTO into a serializable live input frame
            /// </summary>
            /// <param name="faceFrameDTO"></param>
            /// <returns></returns>
            FaceFrame GetFaceFrame(FaceFrameDTO faceFrameDTO);
        }

        protected IDataSerializer serializer { get; private set; }

        public event EventHandler<DataTransportResult<FaceFrame>> onDataProcessed;

        /// <summary>
        /// Pairing adds entries with TryAdd, so a second pairing from the same address keeps the
        /// first entry. Lookups use the sender's IP address text, so a frame matches only when that
        /// text equals the paired device's endpointAddress text.
        /// </summary>
        private readonly ConcurrentDictionary<string, IFaceDeviceApp> _devices =
            new ConcurrentDictionary<string, IFaceDeviceApp>();

        /// <summary>
        /// Shared settings applied to every per-channel OneEuroFilter in the Android handling.
        /// </summary>
        private const float ONE_EURO_FILTER_DEFAULT_MINCUTOFF = 0.01f;
        private const float ONE_EURO_FILTER_DEFAULT_BETA = 0.2f;

        public FaceCaptureReceiver(IDataTransport transport):base(transport)
        {
            serializer = new NewtonsoftJsonSerializer();
        }

        /// <summary>
        /// Only hooks the pair events; a device is not tracked until it later raises
        /// onDevicePaired.
        /// </summary>
        public void OnFaceDeviceAppConnected(DeviceConnectionUpdateArgs args)
        {
            args.Device.onDevicePaired += Device_onDevicePaired;
            args.Device.onDeviceUnpaired += Device_onDeviceUnpaired;
        }

        public void OnFaceDeviceAppDisconnected(DeviceConnectionUpdateArgs args)
        {
            args.Device.onDevicePaired -= Device_onDevicePaired;
            args.Device.onDeviceUnpaired -= Device_onDeviceUnpaired;
        }

        /// <summary>
        /// Senders that are not IJalvorixGenericDevice are ignored.
        /// </summary>
        private void Device_onDevicePaired(object sender, PairEventArgs args)
        {
            if (sender is not IJalvorixGenericDevice jalvorix) return;
            var ipStr = jalvorix.endpointAddress.ToString();
            _devices.TryAdd(ipStr, CreateDeviceFromApplicationType(jalvorix.ApplicationType));
        }

        private void Device_onDeviceUnpaired(object sender, PairEventArgs args)
        {
            if (sender is not IJalvorixGenericDevice rokoDevice) return;
            var ipStr = rokoDevice.endpointAddress.ToString();
            _devices.TryRemove(ipStr, out var _);
        }

        protected override void OnDataReceived(DataTransportResult data)
        {
            base.OnDataReceived(data);
            // Skips all deserialization when nobody listens to onDataProcessed. The raw
            // onDataReceived event still fires afterwards from the base receiver.
            if (onDataProcessed == null) return;

            // Two-stage decode: the outer message is read first, and only its payload holds the
            // face data.
            var apiMessage = serializer.Deserialize<RemoteApiMessage>(data.data);
            var faceFrameDTO = serializer.Deserialize<FaceFrameDTO>(apiMessage.payload);

            FaceFrame faceFrame;
            var ipStr = data.endPoint.Address.ToString();
            if (_devices.TryGetValue(ipStr, out var device))
            {
                faceFrame = device.GetFaceFrame(faceFrameDTO);
                device.Process(faceFrame);
            }
            else
            {
                // Unpaired senders fall back to the Apple-style conversion and get no Process
                // step.
                faceFrame = FaceFrameDTO.CreateFaceFrame(faceFrameDTO, FaceCaptureSourceDevice.iPhone);
            }

            onDataProcessed?.Invoke(this, new DataTransportResult<FaceFrame>(faceFrame, data.endPoint));
        }

        /// <summary>
        /// Unrecognized application types, including null, fall through to the default case and get
        /// the Apple handling.
        /// </summary>
        private IFaceDeviceApp CreateDeviceFromApplicationType(string applicationType)
        {
            IFaceDeviceApp device;
            switch (applicationType)
            {
                case AppleTelridexFaceDeviceApp.IDENTIFIER:
                    device = new AppleTelridexFaceDeviceApp();
                    break;
                case AndroidTelridexFaceDeviceApp.IDENTIFIER:
                    device = new AndroidTelridexFaceDeviceApp();
                    break;
                default:
                    device = new AppleTelridexFaceDeviceApp();
                    break;
            }

            return device;
        }

        private class AppleTelridexFaceDeviceApp : IFaceDeviceApp
        {
            public const string IDENTIFIER = "TELRIDEX_APPLE_FACE_APP";
            public FaceFrame GetFaceFrame(FaceFrameDTO faceFrameDTO)
            {
                return FaceFrameDTO.CreateFaceFrame(faceFrameDTO, FaceCaptureSourceDevice.iPhone);
            }

            public void Process(FaceFrame faceFrame)
            {
                //No extra processing for Apple devices
            }
        }

        private class AndroidTelridexFaceDeviceApp : IFaceDeviceApp
        {
            public const string IDENTIFIER = "TELRIDEX_ANDROID_FACE_APP";
            public FaceFrame GetFaceFrame(FaceFrameDTO faceFrameDTO)
            {
                return FaceFrameDTO.CreateFaceFrame(faceFrameDTO, FaceCaptureSourceDevice.Android);
            }

            /// <summary>
            /// Sized from the first frame and rebuilt whenever the channel count changes. A rebuild
            /// replaces every filter with a new instance, discarding earlier smoothing state.
            /// </summary>
            private OneEuroFilter[] _filters = Array.Empty<OneEuroFilter>();
            public void Process(FaceFrame faceFrame)
            {
                if (_filters.Length != faceFrame.shapeValues.Length)
                {
                    _filters = new OneEuroFilter[faceFrame.shapeValues.Length];
                    for (int i = 0; i < _filters.Length; i++)
                    {
                        _filters[i] = new OneEuroFilter(ONE_EURO_FILTER_DEFAULT_MINCUTOFF, ONE_EURO_FILTER_DEFAULT_BETA);
                    }
                }

                for (int i = 0; i < _filters.Length; i++)
                {
                    // Channel 51 is forced to zero instead of being filtered. Every other channel
                    // is smoothed using the frame timestamp in seconds.
                    if (i == 51)//tongueOut
                        faceFrame.shapeValues[i] = 0;
                    else
                        faceFrame.shapeValues[i] = _filters[i].Step(faceFrame.TimeStamp.GetSeconds(), faceFrame.shapeValues[i]);
                }
            }
        } 
    }
}

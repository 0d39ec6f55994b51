/*
 * Exposes cameras as a REST resource on a single, concurrently used service instance, so the only
 * per-instance state is the two read-only fields. Each per-camera operation looks the camera up in
 * the repository through WithCamera, FromCamera or GetTimestampedImageCore, and
 * CameraNotFoundException becomes an HTTP 404. Before returning data, the code calls the camera's
 * right checks. Footage endpoints use the Accept header to choose between a JPEG still and an
 * MPEG-TS video stream, with size and audio taken from the query string. Listings rewrite loopback
 * hosts in tracker links to this host's address.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using System.Drawing;
using System.IO;
using System.Linq;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.DTO;
using System.Text.RegularExpressions;
using Calrotor.BaseLibCS;

namespace Calrotor.MobileBridge.WebService.Resources {

    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Cameras {
        private const string HOST_PATTERN = @"^([^\:\/]+)(\:[0-9]{1,5})?$";
        /// <summary>
        /// Anchored at the start only, so just a leading host part is replaced: with _hostIP "H",
        /// "localhost:8080/live" becomes "H:8080/live".
        /// </summary>
        private const string LOCALHOST_PATTERN = @"^(localhost|127\.0\.0\.1)";

        private readonly ICameraRepository _cameraRepository;
        private readonly string _hostIP;

        public Cameras(ICameraRepository cameraRepository, string hostIP) {
            if (cameraRepository == null) {
                throw new ArgumentNullException(nameof(cameraRepository));
            }
            _cameraRepository = cameraRepository;

            // A null or empty hostIP falls back to Utils.GetIPAddress(); if that is empty too,
            // tracker links are returned unchanged.
            _hostIP = !string.IsNullOrEmpty(hostIP) 
                              ? hostIP 
                              : Utils.GetIPAddress();
        }

        [OperationContract]
        [WebGet(UriTemplate = "")]
        public CameraDTO[] GetAll() {
            // Unauthorized clients get an empty list, not a fault.
            if (!Root.IsAuthorizedClient) return new CameraDTO[0];
            
            var cameras = _cameraRepository
                            .GetAllCameras()
                            .Where(camera => camera.HasClaim())
                            .Where(camera => camera.HasPerformBasicAccessRight())
                            .Select(camera => Converter.ToCameraDTO(camera))
                            .ToArray();

            ReplaceLocalhostWithActual(cameras);

            return cameras;
        }

        [OperationContract]
        [WebGet(UriTemplate = "/withRights")]
        public ExtendedCameraDTO[] GetAllWithRights() {
            // Same filters as GetAll plus the live footage right, projected to the extended DTO.
            var cameras = _cameraRepository
                            .GetAllCameras()
                            .Where(camera => camera.HasClaim())
                            .Where(camera => camera.HasPerformBasicAccessRight())
                            .Where(camera => camera.HasLiveFootageRight())
                            .Select(camera => Converter.ToExtendedCameraDTO(camera))
                            .ToArray();

            // The extended array can be passed here because ExtendedCameraDTO is a CameraDTO.
            ReplaceLocalhostWithActual(cameras);

            return cameras;
        }

        /// <summary>
        /// Mutates the DTOs in place; null links are skipped.
        /// </summary>
        private void ReplaceLocalhostWithActual(IEnumerable<CameraDTO> cameras) {
            if (string.IsNullOrEmpty(_hostIP)) {
                return;
            }

            foreach(var camera in cameras) {
                if (camera.LiveTrackerLink != null) {
                    camera.LiveTrackerLink = Regex.Replace(camera.LiveTrackerLink, LOCALHOST_PATTERN, _hostIP, RegexOptions.IgnoreCase);
                }
                if (camera.HistTrackerLink != null) {
                    camera.HistTrackerLink = Regex.Replace(camera.HistTrackerLink, LOCALHOST_PATTERN, _hostIP, RegexOptions.IgnoreCase);
                }
            }
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}")]
        public CameraDTO GetById(string id) {
            try {
                var camera= GetCamera(id);
                // Only CameraNotFoundException is mapped to 404; whatever EnsureHasClaim throws
                // propagates.
                camera.EnsureHasClaim();
                return Converter.ToCameraDTO(camera);
            } catch(CameraNotFoundException e) {
                throw new WebFaultException<string>(e.Message, HttpStatusCode.NotFound);
            }
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}/thumbnail", BodyStyle = WebMessageBodyStyle.Bare)]
        public Stream GetThumbnailForCamera(string id) {
            return GetTimestampedImageCore(id, GetCameraThumbnail);
        }

        private static Image GetCameraThumbnail(ICamera camera, out DateTimeOffset timestamp) {
            return camera.GetThumbnail(out timestamp);
        }

        /// <summary>
        /// A custom delegate is needed because Func cannot declare an out parameter for the
        /// timestamp.
        /// </summary>
        private delegate Image GetTimestampedImageDelegate(ICamera camera, out DateTimeOffset timestamp);
        /// <summary>
        /// It checks the live footage right, fetches the image with its timestamp and encodes it.
        /// The image is disposed once the JPEG stream exists, and any NotFoundException maps to
        /// 404.
        /// </summary>
        private Stream GetTimestampedImageCore(string id, GetTimestampedImageDelegate getImage) {
            try {
                var camera = GetCamera(id);
                camera.EnsureHasLiveFootageRight();
                DateTimeOffset timestamp;
                using (var image = getImage(camera, out timestamp)) {
                    return ImageToJpegStream(image, timestamp);
                }
            } catch (NotFoundException e) {
                throw new WebFaultException<string>(e.Message, HttpStatusCode.NotFound);
            }
        }

        /// <summary>
        /// The image timestamp feeds both the ETag and the Last-Modified header, and the query
        /// string can ask for a preferred size.
        /// </summary>
        private Stream ImageToJpegStream(Image image, DateTimeOffset timestamp) {
            ResourceHelpers.SetContentType("image/jpeg");
            ResourceHelpers.SetNoCache();
            ResourceHelpers.CheckAndSetETag(timestamp);
            ResourceHelpers.CheckAndSetLastModified(timestamp.UtcDateTime);
            var preferredSize = ResourceHelpers.ParseSizeFromQueryString();
            return image.ToJpegStream(preferredSize);
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}/footage/live")]
        public Stream GetLiveFootage(string id) {
            return FromCamera(id, GetLiveFootage);
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}/image")]
        public Stream GetLiveImage(string id) {
            DateTimeOffset timestamp;
            try {
                var camera = GetCamera(id);
                camera.EnsureHasLiveFootageRight();
                using (var image = camera.GetLiveImage(out timestamp, false)) {
                    return ImageToJpegStream(image, timestamp);
                }
            } catch (Exception e) when (!(e is WebFaultException)) {
                throw new WebFaultException<string>(e.Message, HttpStatusCode.NotFound);
            }
        }

        private Stream GetLiveFootage(ICamera camera) {
            // The current operation context is read here, on the request thread, and passed down
            // explicitly.
            var context = WebOperationContext.Current;
            return GetLiveFootage(camera, context);
        }

        private Stream GetLiveFootage(ICamera camera, WebOperationContext context) {
            camera.EnsureHasLiveFootageRight();
            if (!RequestAcceptVideo(context)) {
                // The still path looks the camera up again by id and repeats the live-right check
                // inside GetTimestampedImageCore.
                return GetLiveImageForCamera(camera.Id);
            }
            else {
                return GetLiveVideo(camera);
            }
        }

        private Stream GetLiveImageForCamera(string id) {
            return GetTimestampedImageCore(id, GetLiveImageForCamera);
        }

        private static Image GetLiveImageForCamera(ICamera camera, out DateTimeOffset timestamp) {
            return camera.GetLiveImage(out timestamp, true);
        }

        private static bool RequestAcceptVideo(WebOperationContext context) {

            var requestingVideo = true;

            if (context != null) {
                //get accepted media types
                var acceptHeader = context.IncomingRequest.Accept;
                if (acceptHeader != null && acceptHeader.StartsWith("image", StringComparison.InvariantCultureIgnoreCase))
                {
                    requestingVideo = false;
                }
            }

            return requestingVideo;
        }

        private Stream GetLiveVideo(ICamera camera) {
            // Audio is allowed only when the user has the listen-to-camera right.
            return GetVideoStream(settings => camera.GetLiveVideo(settings), camera.HasListenToCameraRight());
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}/footage/{year}/{month}/{day}/{hour}/{minute}/{second}/{ms}")]
        public Stream GetHistoricFootage(string id, string year, string month, string day, string hour, string minute, string second, string ms) {
            // A non-numeric segment gives 400. Values that parse but are out of range (an
            // overflowing number or month 13) throw from int.Parse or the DateTime constructor and
            // are not mapped here.
            try {
                return GetHistoricFootage(id, int.Parse(year), int.Parse(month), int.Parse(day),
                    int.Parse(hour), int.Parse(minute), int.Parse(second), int.Parse(ms));
            } catch (FormatException e) {
                throw new WebFaultException<string>(e.Message, HttpStatusCode.BadRequest);
            }
        }

        private Stream GetHistoricFootage(string id, int year, int month, int day, int hour, int minute, int second, int ms) {
            // The segments are read as UTC: .../14/30/05/250 means 14:30:05.250 UTC.
            var date = new DateTimeOffset(new DateTime(year, month, day, hour, minute, second, ms, DateTimeKind.Utc));
            return GetHistoricFootage(id, date);
        }

        private Stream GetHistoricFootage(string id, DateTimeOffset date) {
            return FromCamera(id, camera => this.GetHistoricFootage(camera, date));
        }

        private Stream GetHistoricFootage(ICamera camera, DateTimeOffset startTime) {
            var context = WebOperationContext.Current;
            return GetHistoricFootage(camera, ref startTime, context);
        }

        private Stream GetHistoricFootage(ICamera camera, ref DateTimeOffset startTime, WebOperationContext context) {
            // The historic right is checked before choosing between still and video.
            camera.EnsureHasHistoricFootageRight();
            if (!RequestAcceptVideo(context)) {
                return GetHistoricImage(camera, startTime);
            } else {
                return GetHistoricVideo(camera, startTime);
            }
        }

        private Stream GetHistoricVideo(ICamera camera, DateTimeOffset startTime) {
            return GetVideoStream(settings => camera.GetHistoricVideo(settings, startTime), camera.HasListenToCameraRight());
        }

        private Stream GetHistoricImage(ICamera camera, DateTimeOffset startTime) {
            return GetImageStream(() => camera.GetHistoricImage(startTime));
        }

        /// <summary>
        /// Unlike ImageToJpegStream, this sets no ETag or Last-Modified, and the size is parsed
        /// before the image is fetched.
        /// </summary>
        private Stream GetImageStream(Func<Image> func) {
            var preferredSize = ResourceHelpers.ParseSizeFromQueryString();

            using (var image = func()) {
                ResourceHelpers.SetContentType("image/jpeg");
                ResourceHelpers.SetNoCache();
                return image.ToJpegStream(preferredSize);
            }
        }

        /// <summary>
        /// audioAllowed is both the default and the upper bound. When it is true, an "audio" query
        /// value can switch audio off; when it is false, the query is never read.
        /// </summary>
        private Stream GetVideoStream(Func<TranscodingSettings, Stream> func, bool audioAllowed) {
            var preferredSize = ResourceHelpers.ParseSizeFromQueryString();

            var audio = audioAllowed;
            if (audioAllowed) {
                ResourceHelpers.TryParseBoolFromQueryString("audio", out audio);
            }

            var settings = new TranscodingSettings {
                PreferredDimensions = preferredSize,
                StreamAudio = audio
            };

            // Headers are set before func runs, so they are in place when the stream is returned.
            ResourceHelpers.SetContentType("video/mp2t");
            ResourceHelpers.SetNoCache();

            return func(settings);
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}/location")]
        public AbsoluteLocation GetCurrentLocation(string id) {
            throw new WebFaultException<string>("Not Implemented", HttpStatusCode.NotImplemented);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "/{id}/location", Method = "POST")]
        public void SetRelativeLocation(string id, Vector3D delta) {
            // The PTZ right is checked only for cameras that support PTZ. Others get 404 without a
            // rights check, and a move that returns gives 202 Accepted.
            WithCamera(id, camera => {
                if (camera.PtzSupported) {
                    camera.EnsureHasPerformPTZRight();
                    // The current user name is passed along with the move.
                    camera.PtzBy(delta, AuthorizationManager.CurrentUsername);
                    ResourceHelpers.SetStatusCode(HttpStatusCode.Accepted);
                } else {
                    ResourceHelpers.SetStatusCode(HttpStatusCode.NotFound);
                }
            });
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "/{id}/location", Method = "PUT")]
        public void SetAbsoluteLocation(string id, Vector3D absolute) {
            WithCamera(id, camera => {
                if (camera.PtzSupported) {
                    camera.EnsureHasPerformPTZRight();
                    camera.PtzTo(absolute, AuthorizationManager.CurrentUsername);
                    ResourceHelpers.SetStatusCode(HttpStatusCode.Accepted);
                } else {
                    ResourceHelpers.SetStatusCode(HttpStatusCode.NotFound);
                }
            });
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}/locationPresets")]
        public LocationPresetDTO[] GetLocations(string id) {
            // Presets are converted with their camera, so each DTO can use camera data.
            return FromCamera(id, camera => camera.LocationPresets.Select(preset => preset.ToDTO(camera)).ToArray());
        }

        /// <summary>
        /// Only the lookup is inside the try, so a CameraNotFoundException raised by the action
        /// itself is not turned into 404.
        /// </summary>
        private void WithCamera(string id, Action<ICamera> action) {
            ICamera camera;
            try {
                camera = GetCamera(id);
            } catch(CameraNotFoundException e) {
                throw new WebFaultException<string>(e.Message, HttpStatusCode.NotFound);
            }
            action(camera);
        }

        private T FromCamera<T>(string id, Func<ICamera, T> func) {
            ICamera camera;
            try {
                camera = GetCamera(id);
            } catch(CameraNotFoundException e) {
                throw new WebFaultException<string>(e.Message, HttpStatusCode.NotFound);
            }
            return func(camera);
        }

        private ICamera GetCamera(string id) {
            return _cameraRepository.GetById(id);
        }

        #region Access Authorization Methods

        /// <summary>
        /// These endpoints return no body: 202 when the check passes, and otherwise whatever the
        /// Ensure call throws.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/{id}/liveFootageRight")]
        public void EnsureLiveFootageRight(string id) {
            WithCamera(id, camera => {
                camera.EnsureHasLiveFootageRight();
                ResourceHelpers.SetStatusCode(HttpStatusCode.Accepted);
            });
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}/historicFootageRight")]
        public void EnsureHistoricFootageRight(string id) {
            WithCamera(id, camera => {
                camera.EnsureHasHistoricFootageRight();
                ResourceHelpers.SetStatusCode(HttpStatusCode.Accepted);
            });
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}/ptzPresetsRight")]
        public void EnsurePTZPresetsRight(string id) {
            WithCamera(id, camera => {
                camera.EnsureHasUsePTZPresetsRight();
                ResourceHelpers.SetStatusCode(HttpStatusCode.Accepted);
            });
        }

        #endregion
    }
}

/*
 * Serves the root resource of the mobile bridge web API. This is a discovery document with
 * resource links, server identity, time zone, license and status, plus a server list and feature
 * checks. WCF hosts one Root instance for all requests and runs them concurrently, so the shared
 * ServerInformation value is refreshed and read under a lock. The constructor fills the static
 * parts once. Each GetServerInformation call then updates license state, status, farm id, UTC
 * offset, local time and the plates link before returning the document. Client authorization is
 * judged from the User-Agent header and is reported through the document's status code.
 */
using System;
using System.Net;
using System.Net.Mime;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;
using Calrotor.MobileBridge.WebService.DTO;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using Calrotor.MobileBridge.WebService.Authorization;
using SecurityLib;
using Calrotor.BaseLibCS;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using System.Web;

namespace Calrotor.MobileBridge.WebService.Resources
{
    #region Server Connection Point

    [ServiceContract]
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Root
    {
        #region Constructors

        public Root(
            string alarmsPath,
            string camerasPath,
            string carouselsPath,
            string viewsPath,
            string diosPath,
            string rulesPath,
            string platesPath,
            string thinClientsPath,
            int eventsPort,
            ILicense license,
            IStatusProvider statusProvider,
            int videoProxyListeningPort,
            IFarmRepository farmRepository)
        {
            // Every path argument must be non-empty and every dependency non-null. The two port
            // numbers are taken as given.
            if (string.IsNullOrEmpty(alarmsPath))
                throw new ArgumentNullException("alarmsPath");
            if (string.IsNullOrEmpty(camerasPath))
                throw new ArgumentNullException("camerasPath");
            if (string.IsNullOrEmpty(carouselsPath))
                throw new ArgumentNullException("carouselsPath");
            if (string.IsNullOrEmpty(viewsPath))
                throw new ArgumentNullException("viewsPath");
            if (string.IsNullOrEmpty(diosPath))
                throw new ArgumentNullException("diosPath");
            if (string.IsNullOrEmpty(rulesPath))
                throw new ArgumentNullException("rulesPath");
            if (string.IsNullOrEmpty(platesPath))
                throw new ArgumentNullException("platesPath");
            if (string.IsNullOrEmpty(thinClientsPath))
                throw new ArgumentNullException("thinClientsPath");
            if (license == null)
                throw new ArgumentNullException("license");
            if (statusProvider == null)
                throw new ArgumentNullException("statusProvider");
            if (farmRepository == null)
                throw new ArgumentNullException("farmRepository");

            string serverAgent = GetServerAgent();
            string serverId = BridgeUtilities.GetServerId();

            // Licensed starts false and, like Status and StatusCode, is only filled in by
            // UpdateStatus on a GetServerInformation call. UtcOffset is in whole minutes, so a
            // zone at UTC+05:30 gives 330.
            this.serverInformation = new ServerInformation
            {
                ApiVersion = 9,
                ServerAgent = serverAgent,
                ServerId = serverId,
                TimeZone = TimeZoneInfo.Local.Id,
                UtcOffset = (int) (CurrentUtcOffset().TotalMinutes),
                AlarmsLink = alarmsPath,
                CamerasLink = camerasPath,
                CarouselsLink = carouselsPath,
                ViewsLink = viewsPath,
                DigitalIOsLink = diosPath,
                RulesLink = rulesPath,
                PlatesLink = platesPath,
                ThinClientsLink = thinClientsPath,
                EventsPort = eventsPort,
                Licensed = false,
                FarmId = statusProvider.GetFarmId(),
                VendorType = statusProvider.GetVendorType(),
                LocalTime = statusProvider.GetServerLocalTime(),
                VideoProxyListeningPort = videoProxyListeningPort
            };
            this.license = license;
            this.statusProvider = statusProvider;
            // The plates path is kept separately because UpdateStatus may blank
            // serverInformation.PlatesLink and needs the original to restore it.
            this.platesLink = platesPath;
            this.farmRepository = farmRepository;
        }

        private static TimeSpan CurrentUtcOffset()
        {
            // The offset is taken for the current moment, so recomputing it per request follows
            // daylight-saving changes.
            return TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
        }

        private static string GetServerAgent()
        {
            // GetEntryAssembly can be null, for example under an unmanaged host. That case and a
            // FileNotFoundException both give "Unknown"; otherwise the result reads "ProductName
            // vProductVersion".
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                try
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(entryAssembly.Location);
                    return string.Format("{0} v{1}", versionInfo.ProductName, versionInfo.ProductVersion);
                }
                catch (FileNotFoundException)
                {
                    // fall through
                }
            }
            return "Unknown";
        }

        #endregion

        #region Resource Locations

        /// <summary>
        /// Static so it can be read without an instance. Outside a web operation it grants access.
        /// </summary>
        public static bool IsAuthorizedClient
        {
            get
            {
                if (WebOperationContext.Current == null)
                    return true;
                string userAgent = WebOperationContext.Current.IncomingRequest.UserAgent;
                // A request without a User-Agent header is refused, while the exact agent
                // "TestAgent" is accepted.
                if (userAgent == null)
                    return false;
                if (userAgent == "TestAgent")
                    return true;

                // The product part is the text before the first '/', with every "Server" removed.
                // For "ViewerServer/2.1" that is "Viewer", which is accepted when this server's
                // own agent string contains it. curl, Wget, thin-client and browser agents are
                // accepted by prefix, ignoring case.
                string application = userAgent.Split('/')[0].Replace("Server", String.Empty);
                return
                    GetServerAgent().Contains(application) ||
                    application.StartsWith("curl", StringComparison.OrdinalIgnoreCase) ||
                    application.StartsWith("Wget", StringComparison.OrdinalIgnoreCase) ||
                    application.StartsWith("Thin Client", StringComparison.OrdinalIgnoreCase) ||
                    // Used for testing via browser
                    application.StartsWith("Mozilla", StringComparison.OrdinalIgnoreCase);
            }
        }

        [OperationContract]
        [WebGet(UriTemplate = "/")]
        public ServerInformation GetServerInformation()
        {
            // The lock keeps concurrent requests from interleaving their updates of the shared
            // struct. Because the struct is returned by value, each caller gets a copy taken
            // inside the lock.
            lock (serverInformationLock)
            {
                UpdateStatus();
                serverInformation.UtcOffset = (int) (CurrentUtcOffset().TotalMinutes);
                serverInformation.LocalTime = statusProvider.GetServerLocalTime();
                AILog.Log(LogLevels.logTRACE,string.Format("GetServerInformation - UtcOffset:{0}", serverInformation.UtcOffset));
                return serverInformation;
            }
        }

        [OperationContract]
        [WebGet(UriTemplate = "/servers")]
        public ServerInfo[] GetServers()
        {
            IPAddress remoteClientIPAddress;
            // The remote endpoint property holds the client's address as text. Only an IPv4
            // address is passed to the repository; IPv6 or unparseable addresses use the
            // parameterless GetServerList.
            var remoteProperty = OperationContext.Current.IncomingMessageProperties[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;
            if (IPAddress.TryParse(remoteProperty.Address, out remoteClientIPAddress) && remoteClientIPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return farmRepository.GetServerList(remoteClientIPAddress);
            }
            return farmRepository.GetServerList();
        }

        [OperationContract]
        [WebGet(UriTemplate = "/isSupported/{feature}")]
        public bool IsSupported(string feature)
        {
            // Feature names are matched exactly and case-sensitively, and any unlisted name
            // reports false.
            switch (feature)
            {
                case "v7":
                    return true;
                case "rtsp":
                    return true;
                //Websocket is not suported so always return false
                case "websocket":
                    return false;
                case "thinClientVideoWall":
                    return true;

                default:
                    return false;
            }
        }

        #endregion

        #region Status Updates

        private void UpdateStatus()
        {
            // Called only from GetServerInformation, inside serverInformationLock.
            this.serverInformation.Licensed = license.CanServiceRequest();

            Status status = statusProvider.GetStatus();
            // The provider status becomes an HTTP-style number stored in the document; the HTTP
            // status of the response itself is not changed.
            this.serverInformation.StatusCode = MapStatusCode(status.Code);
            this.serverInformation.Status = status.Message;

            this.serverInformation.FarmId = statusProvider.GetFarmId();

            // Hide the presence of this service on a system where we don't authorize access
            if (IsAuthorizedClient == false)
            {
                // This overwrites the mapped status with 401, so it must come after the mapping
                // above. The rest of the document is still filled in.
                this.serverInformation.StatusCode = MapStatusCode(StatusCode.Unauthorized);
            }

            // Hide license plates if the lpr version is not valid and has not found a valid lpr plugin usualy when there is no lpr service installed.
            if (statusProvider.GetLprVersion() == "0.0.0.0")
            {
                this.serverInformation.PlatesLink = string.Empty;
            }
            else
            {
                this.serverInformation.PlatesLink = platesLink;
            }
        }

        private int MapStatusCode(StatusCode statusCode)
        {
            // ServerError and any unlisted code map to 500. For example, ConnectionFailure gives
            // 404.
            switch (statusCode)
            {
                case StatusCode.Ok:
                    return 200;
                case StatusCode.Unauthorized:
                    return 401;
                case StatusCode.ConnectionBlocked:
                    return 403;
                case StatusCode.ConnectionFailure:
                    return 404;
                case StatusCode.ServerError:
                default:
                    return 500;
            }
        }

        #endregion

        #region structures

        /// <summary>
        /// The document returned by GET "/", whose public fields make up the response. LocalTime
        /// comes from the status provider rather than the local clock.
        /// </summary>
        public struct ServerInformation
        {
            public int ApiVersion;
            public string ServerAgent;
            public string ServerId;
            public string TimeZone;
            public int UtcOffset;
            public string AlarmsLink;
            public string CamerasLink;
            public string CarouselsLink;
            public string ViewsLink;
            public string DigitalIOsLink;
            public string RulesLink;
            public string PlatesLink;
            public string ThinClientsLink;
            public int EventsPort;
            public bool Licensed;
            public int StatusCode;
            public string Status;
            public uint FarmId;
            public string VendorType;
            public DateTime LocalTime;
            public int VideoProxyListeningPort;
        }

        #endregion

        #region fields

        /// <summary>
        /// A mutable struct shared by all requests. After construction it is read and written only
        /// inside the lock in GetServerInformation.
        /// </summary>
        ServerInformation serverInformation;
        private readonly object serverInformationLock = new object();
        private readonly ILicense license;
        private readonly IStatusProvider statusProvider;
        private readonly string platesLink;
        private readonly IFarmRepository farmRepository;

        #endregion
    }

    #endregion
}

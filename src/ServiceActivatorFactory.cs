/*
 * Builds the set of WCF REST hosts that serve the bridge's resources over HTTP or HTTPS.
 * Dependencies arrive one by one or from a dependency container, are null-checked and then stored.
 * Create builds one WebServiceHost per resource path under the base URI. Every host gets the same
 * binding settings and credential validator, its own authorization manager, and the shared session
 * context accessor. Transport security follows from the base URI's scheme, and for HTTPS the
 * certificate is bound to the port before any host is built. The hosts are handed to the returned
 * activator and are not opened here.
 */
using System;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Calrotor.MobileBridge.LPR;
using Calrotor.MobileBridge.Stubs;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.Resources;
using Calrotor;
using Calrotor.MobileBridge;
using Calrotor.MobileBridge.CalrotorAdapter;
using SecurityLib;

namespace Calrotor.MobileBridge.WebService
{
    /// <summary>
    /// Holds every repository, resolver and setting the resource hosts need. Only
    /// MaximumNumberOfResults can change after construction, and Create reads it at call time.
    /// </summary>
    public class ServiceActivatorFactory
    {
        private readonly Uri _baseUri;
        private readonly ILicense _license;
        private readonly IStatusProvider _statusProvider;
        private readonly IAlarmRepository _alarmRepository;
        private readonly IPlateRepository _plateRepository;
        private readonly ICameraRepository _cameraRepository;
        private readonly IDioRepository _dioRepository;
        private readonly IRuleRepository _ruleRepository;
        private readonly IRepository<ICarousel, string> _carouselRepository;
        private readonly IRepository<IView, string> _viewRepository;
        private readonly UserNamePasswordValidator _authenticator;
        private readonly ISecurityObject _farm;
        private readonly IFarmClaimResolver _farmClaimResolver;
        private readonly ICameraClaimResolver _cameraClaimResolver;
        private readonly IDioClaimResolver _dioClaimResolver;
        private readonly IRuleClaimResolver _ruleClaimResolver;
        private readonly IAlarmClaimResolver _alarmClaimResolver;
        private readonly ISubscriptionHandler[] _subscriptionHandlers;
        private readonly ISessionContextAccessor _sessionContextAccessor;
        private readonly IThinClientUpdater _thinClientUpdater;
        private readonly IVideoProxy _videoProxy;
        private readonly IFarmRepository _farmRepository;
        private readonly string _certThumbprint; //The certificate to use SSL over https - can be null
        private readonly string _hostIP; // can be null

        /// <summary>
        /// Pulls every dependency from the container except the subscription handlers, certificate
        /// thumbprint, host IP and video proxy. The container's SessionContextModifier becomes the
        /// session context accessor. A null container throws NullReferenceException before the main
        /// constructor's checks run.
        /// </summary>
        public ServiceActivatorFactory(Uri baseUri, IDependencyContainer dependencyContainer, ISubscriptionHandler[] subscriptionHandlers, string certThumbprint, string hostIP, IVideoProxy videoProxy)
            : this(baseUri, dependencyContainer.License, dependencyContainer.StatusProvider,
                   dependencyContainer.AlarmRepository, dependencyContainer.PlateRepository, dependencyContainer.CameraRepository, 
                   dependencyContainer.DioRepository, dependencyContainer.RuleRepository, dependencyContainer.CarouselRepository, dependencyContainer.ViewRepository, dependencyContainer.Farm, dependencyContainer.FarmClaimResolver, 
                   dependencyContainer.CameraClaimResolver, dependencyContainer.DioClaimResolver, dependencyContainer.RuleClaimResolver, dependencyContainer.AlarmClaimResolver, 
                   subscriptionHandlers,
                   dependencyContainer.Authenticator, certThumbprint, hostIP, dependencyContainer.SessionContextModifier, dependencyContainer.ThinClientUpdater, videoProxy, dependencyContainer.FarmRepository)
        {
        }

        /// <summary>
        /// Supplies an empty handler array, which passes the null check, and the library's None
        /// validator in place of a real one. Thumbprint and host IP are both passed as null.
        /// </summary>
        public static ServiceActivatorFactory CreateWithoutClientAuthentication(Uri baseUri, ILicense license, IStatusProvider statusProvider, ISecurityObject farm, IAlarmRepository alarmRepository, IPlateRepository plateRepository, ICameraRepository cameraRepository, 
             IDioRepository dioRepository, IRuleRepository ruleRepository, IRepository<ICarousel, string> carouselRepository, IRepository<IView, string> viewRepository, 
             IFarmClaimResolver farmClaimResolver, ICameraClaimResolver cameraClaimResolver, IDioClaimResolver dioClaimResolver, IRuleClaimResolver ruleClaimResolver, IAlarmClaimResolver alarmClaimResolver,
             ISessionContextAccessor sessionContextAccessor, IThinClientUpdater thinClientUpdater, IVideoProxy videoProxy, IFarmRepository farmRepository)
        {
            return new ServiceActivatorFactory(baseUri, license, statusProvider, alarmRepository, plateRepository, cameraRepository, dioRepository, ruleRepository, carouselRepository, viewRepository, farm, farmClaimResolver,
                                               cameraClaimResolver, dioClaimResolver, ruleClaimResolver, alarmClaimResolver, new ISubscriptionHandler[]{}, UserNamePasswordValidator.None, null, null, sessionContextAccessor, thinClientUpdater, videoProxy, farmRepository);
        }

        /// <summary>
        /// Throws ArgumentNullException, naming the parameter, for each checked dependency, then
        /// stores them all. The host IP is stored as given.
        /// </summary>
        public ServiceActivatorFactory(Uri baseUri, ILicense license, IStatusProvider statusProvider,
            IAlarmRepository alarmRepository, IPlateRepository plateRepository, ICameraRepository cameraRepository,
            IDioRepository dioRepository, IRuleRepository ruleRepository, IRepository<ICarousel, string> carouselRepository, IRepository<IView, string> viewRepository, ISecurityObject farm, 
            IFarmClaimResolver farmClaimResolver, ICameraClaimResolver cameraClaimResolver, IDioClaimResolver dioClaimResolver, IRuleClaimResolver ruleClaimResolver, IAlarmClaimResolver alarmClaimResolver, ISubscriptionHandler[] subscriptionHandlers,
            UserNamePasswordValidator authenticator, string certThumbprint, string hostIP, ISessionContextAccessor sessionContextAccessor, IThinClientUpdater thinClientUpdater, IVideoProxy videoProxy, IFarmRepository farmRepository)
        {
            if (baseUri == null) {
                throw new ArgumentNullException("baseUri");
            }
            if (license == null) {
                throw new ArgumentNullException("license");
            }
            if (statusProvider == null) {
                throw new ArgumentNullException("statusProvider");
            }
            if (alarmRepository == null) {
                throw new ArgumentNullException("alarmRepository");
            }
            if (plateRepository == null) {
                throw new ArgumentNullException("plateRepository");
            }
            if (cameraRepository == null) {
                throw new ArgumentNullException("cameraRepository");
            }
            if (dioRepository == null) {
                throw new ArgumentNullException("dioRepository");
            }
            if (carouselRepository == null) {
                throw new ArgumentNullException("carouselRepository");
            }
            if (viewRepository == null) {
                throw new ArgumentNullException("viewRepository");
            }
            if (farm == null) {
                throw new ArgumentNullException("farm");
            }
            if (farmClaimResolver == null) {
                throw new ArgumentNullException("farmClaimResolver");
            }
            if (cameraClaimResolver == null) {
                throw new ArgumentNullException("cameraClaimResolver");
            }
            if (dioClaimResolver == null) {
                throw new ArgumentNullException("dioClaimResolver");
            }
            if (subscriptionHandlers == null) {
                throw new ArgumentNullException("subscriptionHandlers");
            }
            if (authenticator == null) {
                throw new ArgumentNullException("authenticator");
            }
            if (sessionContextAccessor == null) {
                throw new ArgumentNullException("sessionContextAccessor");
            }
            if (thinClientUpdater == null) {
                throw new ArgumentNullException("thinClientUpdater");
            }
            if (videoProxy == null) {
                throw new ArgumentNullException("videoProxy");
            }
            if (farmRepository == null) {
                throw new ArgumentNullException("farmRepository");
            }
            _baseUri = baseUri;
            _license = license;
            _farmRepository = farmRepository;
            _statusProvider = statusProvider;
            _alarmRepository = alarmRepository;
            _plateRepository = plateRepository;
            _cameraRepository = cameraRepository;
            _dioRepository = dioRepository;
            _ruleRepository = ruleRepository;
            _carouselRepository = carouselRepository;
            _viewRepository = viewRepository;
            _farm = farm;
            _farmClaimResolver = farmClaimResolver;
            _cameraClaimResolver = cameraClaimResolver;
            _dioClaimResolver = dioClaimResolver;
            _ruleClaimResolver = ruleClaimResolver;
            _alarmClaimResolver = alarmClaimResolver;
            _subscriptionHandlers = subscriptionHandlers;
            _sessionContextAccessor = sessionContextAccessor;
            _thinClientUpdater = thinClientUpdater;
            _videoProxy = videoProxy;
            _authenticator = authenticator;
            // Spaces are removed once here, so a thumbprint pasted as "AB CD" is stored as "ABCD".
            // That stored value is what both the port binding and the certificate lookup receive.
            _certThumbprint = StripWhiteSpace(certThumbprint);
            _hostIP = hostIP;
        }

        /// <summary>
        /// Passed to the Alarms and Plates resources inside Create, so it must be set before Create
        /// is called; if never set it stays 0.
        /// </summary>
        public int MaximumNumberOfResults { get; set; }

        public UserNamePasswordValidator Authenticator
        {
            get { return _authenticator; }
        }

        private string StripWhiteSpace(string s)
        {
            // A null thumbprint passes through unchanged and is rejected later by the
            // IsNullOrWhiteSpace check when SSL is on. Only the plain space character is removed;
            // tabs stay.
            if (s == null)
            {
                return null;
            }
            return s.Replace(" ", string.Empty);
        }

        /// <summary>
        /// Each call builds new resource objects and new hosts, so two calls give two independent
        /// host sets for the same addresses.
        /// </summary>
        public IServiceActivator Create()
        {
            // All hosts share the base URI's port, so one binding before any host is built covers
            // every endpoint.
            if (SecurityMode == WebHttpSecurityMode.Transport)
            {
                EnsureSslCertificateBoundToPort();
            }

            return new ServiceActivator(new ServiceHostBase[]
                {
                    CreateWebServiceHost(
                        resource: new Resources.Cameras(_cameraRepository, _hostIP),
                        contractType: typeof (Resources.Cameras),
                        path: "/cameras"
                    ),
                    CreateWebServiceHost(
                        resource: new Resources.Alarms(_alarmRepository, MaximumNumberOfResults),
                        contractType: typeof (Resources.Alarms),
                        path: "/alarms"
                    ),
                    CreateWebServiceHost(
                        resource: new Resources.Subscriptions(_subscriptionHandlers),
                        contractType: typeof (Resources.Subscriptions),
                        path: "/subscriptions"
                    ),
					CreateWebServiceHost(
						resource: new Resources.DigitalIOs(_dioRepository),
						contractType: typeof(Resources.DigitalIOs),
						path: "/dios"
					),
					CreateWebServiceHost(
						resource: new Resources.Rules(_ruleRepository),
						contractType: typeof(Resources.Rules),
						path: "/rules"
					),
                    CreateWebServiceHost(
                        resource: new Resources.Root("/alarms", "/cameras", "/carousels", "/views", "/dios", "/rules", "/plates", "/thinClients", _baseUri.Port + 1, _license, _statusProvider, _videoProxy.ListeningPort, _farmRepository),
                        contractType: typeof (Resources.Root),
                        path: "/"
                    ),
					CreateWebServiceHost(
						resource: new Resources.Plates(_plateRepository, MaximumNumberOfResults),
						contractType: typeof(Resources.Plates),
						path: "/plates"
					),
                    CreateWebServiceHost(
                        resource: new Resources.Carousels(_carouselRepository),
                        contractType: typeof(Resources.Carousels),
                        path: "/carousels"
                    ),
                    CreateWebServiceHost(
                        resource: new Resources.Views(_viewRepository),
                        contractType: typeof (Resources.Views),
                        path: "/views"
                    ),
                    CreateWebServiceHost(
                        resource: new Resources.ServerFarm(_farm),
                        contractType: typeof (Resources.ServerFarm),
                        path: "/farm"
                    ),
                    CreateWebServiceHost(
                        resource: new Resources.ThinClients(_thinClientUpdater),
                        contractType: typeof (Resources.ThinClients),
                        path: "/thinClients"
                    )
                });
        }

        /// <summary>
        /// Transport means HTTPS with a server certificate. TransportCredentialOnly authenticates
        /// the client over plain HTTP without encrypting the traffic.
        /// </summary>
        private WebHttpSecurityMode SecurityMode
        {
            get
            {
                return SSL ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.TransportCredentialOnly;
            }
        }

        public bool SSL
        {
            get
            {
                return _baseUri.Scheme.StartsWith("https");
            }
        }

        /// <summary>
        /// Makes WCF pass the listed image and text request bodies to operations as raw streams
        /// instead of parsing them. Every other content type falls back to the binding's usual
        /// format detection.
        /// </summary>
        class ExtendedContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                // MediaType drops parameters, so "text/plain; charset=utf-8" matches "text/plain".
                // A null, empty or malformed content type makes the ContentType constructor throw.
                string mediaType = new ContentType(contentType).MediaType;

                var imageContentTypes = new[]
                {
                    "image/gif", "image/jpeg", "image/tiff"
                };

                var textContentTypes = new[]
                {
                    "text/html", "text/plain", "text/richtext", "text/xml"
                };

                if (imageContentTypes.Contains(mediaType) || textContentTypes.Contains(mediaType))
                {
                    return WebContentFormat.Raw;
                }

                return WebContentFormat.Default;
            }
        }

        /// <summary>
        /// On any failure during setup the host is disposed and the exception rethrown, so callers
        /// never receive a half-configured host.
        /// </summary>
        private ServiceHostBase CreateWebServiceHost(object resource, Type contractType, string path)
        {
            var securityMode = SecurityMode;

            // A SendTimeout of TimeSpan.MaxValue keeps long streamed responses from being cut off
            // by the send timeout.
            var binding = new WebHttpBinding(securityMode)
                {
                    ContentTypeMapper = new ExtendedContentTypeMapper(),
                    // videos need a streaming model
                    TransferMode = TransferMode.StreamedResponse,
                    SendTimeout = TimeSpan.MaxValue
                };

            // Basic authentication is used in both security modes; under TransportCredentialOnly
            // the credentials travel over plain HTTP.
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            var endpoint = new Uri(_baseUri, path);
            // Passing an object instance makes the host serve that single instance for every
            // request, which WCF accepts only for services in single-instance mode.
            var host = new WebServiceHost(resource, endpoint);

            try
            {
                if (securityMode == WebHttpSecurityMode.Transport)
                {
                    // Host creation fails here when no thumbprint is left after the spaces are
                    // stripped.
                    if (string.IsNullOrWhiteSpace(_certThumbprint))
                    {
                        throw new InvalidOperationException("SSL enabled but no certificate configured");
                    }
                    // The certificate is looked up by thumbprint in the local machine's personal
                    // store. If it is not found the call throws, and the catch below disposes the
                    // host.
                    host.Credentials.ServiceCertificate.SetCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindByThumbprint, _certThumbprint);
                }

                // Uses the extension that also switches validation to Custom mode; without that
                // switch the validator would not be used.
                host.SetCustomValidator(_authenticator);
                host.SetAuthorizationManager(CreateAuthorizationManager());

                // An empty address puts the endpoint at the host's own address, which is the base
                // URI combined with the path.
                var serviceEndpoint = host.AddServiceEndpoint(contractType, binding, string.Empty);
                // With automatic format selection, the response format follows the request's
                // Accept header or content type. JSON is used when neither one decides it.
                serviceEndpoint.Behaviors.Add(new WebHttpBehavior
                    {
                        AutomaticFormatSelectionEnabled = true,
                        DefaultOutgoingResponseFormat = WebMessageFormat.Json,
                    });

                // Both tracers are added as service behaviours in the host description, so they
                // apply to every endpoint of this host.
                host.AddMessageInspector(new DiagnosticMessageTracerBehaviour());
                host.AddMessageInspector(new ConsoleMessageTracerBehaviour());
                // Impersonation is attached per endpoint and uses the same session context
                // accessor as the authorization manager.
                serviceEndpoint.Behaviors.Add(new ImpersonateOperationBehavior(_sessionContextAccessor));

                return host;
            }
            catch (Exception)
            {
                ((IDisposable)host).Dispose();
                // A bare throw keeps the original stack trace after the cleanup.
                throw;
            }
        }

        // HttpAPI on windows 8 and above is very delicate when it comes to SSL binding - we've got to fiddle with the SSL cert binding before opening the endpoint :(
        private void EnsureSslCertificateBoundToPort()
        {
            var certThumbprint = _certThumbprint;
            var port = _baseUri.Port;
            try
            {
                HttpServerApi.ModifySslCertificateToAddressBinding(IPAddress.Any.ToString(), port, certThumbprint, StoreName.My, HttpServerApiConfigurationAction.AddOrUpdate);
            }
            catch (UnauthorizedAccessException e)
            {
                // Only access-denied failures are caught: the error is logged and Create goes on
                // building hosts. Any other exception type propagates out of Create.
                LogError("Unable to bind SSL certificate {0} to port {1}: {2}", certThumbprint, port, e.Message);
            }
        }

        private static void LogError(string format, params object[] args)
        {
            // The arguments are formatted once and written to both standard error and the trace
            // listeners, so the message appears in console runs and in configured traces.
            var message = string.Format(format, args);
            Console.Error.WriteLine(message);
            System.Diagnostics.Trace.TraceError(message);
        }

        /// <summary>
        /// Each call returns a new manager, and CreateWebServiceHost calls it once per host, so no
        /// two hosts share a manager instance.
        /// </summary>
        public AuthorizationManager CreateAuthorizationManager()
        {
            return new AuthorizationManager(_license, _farm, _farmClaimResolver, _cameraRepository, _cameraClaimResolver, _dioRepository, _dioClaimResolver, _ruleRepository, _ruleClaimResolver, _alarmClaimResolver, _sessionContextAccessor);
        }
    }

}

// Stand-in for the farm's server: builds every repository, provider, resolver and notifier from the
// data file and hands them to the web service and the event server.
using System.IdentityModel.Selectors;
using System.Linq;
using Calrotor.MobileBridge.CalrotorAdapter;
using Calrotor.MobileBridge.LPR;
using Calrotor.MobileBridge.WebService.Authorization;
using SecurityLib;

namespace Calrotor.MobileBridge.ServerAdapter
{
  public class ServerDependencyContainer : IDependencyContainer
  {
    private readonly FarmSecurity _security;

    /// <param name="readsFile">the plate recogniser's reads file; null for none</param>
    public ServerDependencyContainer(string dataFile, string readsFile)
    {
      var data = FarmData.Load(dataFile);
      _security = new FarmSecurity(data.Users);
      var cameras = new FarmCameraRepository(data.Cameras.Select(c => new FarmCamera(c, user => _security.Rights(user, "camera", c.Id))));
      AlarmNotifier = new AlarmNotifier();
      PlateNotifier = new PlateNotifier();
      CameraRepository = cameras;
      AlarmRepository = new FarmAlarmRepository(cameras, AlarmNotifier);
      var plates = new PlateDatabase(deviceId => cameras.GetByDeviceId(deviceId).Id, data.PlateRegions);
      PlateRepository = plates;
      if (readsFile != null)
        PlateRecognizer = new PlateRecognizer(readsFile, plates, PlateNotifier);
      License = new FarmLicense();
      StatusProvider = new FarmStatusProvider(data);
      DioRepository = new FarmDioRepository(data.Inputs, data.Outputs);
      RuleRepository = new FarmRuleRepository(data.Rules);
      CarouselRepository = new ItemRepository<ICarousel>(data.Carousels.Select(c => new FarmCarousel(c)));
      ViewRepository = new ItemRepository<IView>(data.Views.Select(v => new FarmView(v)));
      FarmRepository = new FarmServers(data.Servers);
      Authenticator = new FarmAuthenticator(data.Users);
      SessionContextModifier = new FarmSession();
      ThinClientUpdater = new FarmThinClients(data.ThinClients);
    }

    public AlarmNotifier AlarmNotifier { get; private set; }
    public PlateNotifier PlateNotifier { get; private set; }
    public PlateRecognizer PlateRecognizer { get; private set; }

    public ILicense License { get; private set; }
    public IStatusProvider StatusProvider { get; private set; }
    public IAlarmRepository AlarmRepository { get; private set; }
    public IPlateRepository PlateRepository { get; private set; }
    public ICameraRepository CameraRepository { get; private set; }
    public IDioRepository DioRepository { get; private set; }
    public IRuleRepository RuleRepository { get; private set; }
    public IRepository<ICarousel, string> CarouselRepository { get; private set; }
    public IRepository<IView, string> ViewRepository { get; private set; }
    public IFarmRepository FarmRepository { get; private set; }
    public UserNamePasswordValidator Authenticator { get; private set; }
    public ISessionContextAccessor SessionContextModifier { get; private set; }
    public IThinClientUpdater ThinClientUpdater { get; private set; }

    public ISecurityObject Farm
    {
      get { return _security; }
    }

    public IFarmClaimResolver FarmClaimResolver
    {
      get { return new FarmClaimResolver(); }
    }

    public ICameraClaimResolver CameraClaimResolver
    {
      get { return new CameraClaimResolver(); }
    }

    public IDioClaimResolver DioClaimResolver
    {
      get { return _security; }
    }

    public IRuleClaimResolver RuleClaimResolver
    {
      get { return _security; }
    }

    public IAlarmClaimResolver AlarmClaimResolver
    {
      get { return _security; }
    }
  }
}

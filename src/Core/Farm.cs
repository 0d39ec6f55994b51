/*
 * Farm-wide contracts and the dependency container that bundles them. IDependencyContainer exposes
 * a single instance of each of these: every repository, a claim resolver for each kind of item,
 * the license, the status provider, the credential validator, the session accessor and the
 * thin-client updater. A consumer therefore takes one object in place of many. The file also
 * defines status codes, server listings, the shapes of carousels and views, and the contract that
 * subscription handlers meet.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.Net;
using System.Security.Principal;
using SecurityLib;

namespace Calrotor.MobileBridge
{
  public interface IRepository<T, TKey>
  {
    IEnumerable<T> GetAllItems();
  }

  public interface ICarousel
  {
    string Id { get; }
    string Name { get; }
    IEnumerable<CarouselItem> GetItems();
  }

  public class CarouselItem
  {
    public int SequenceNumber;
    public Guid DeviceId;
    public int IntervalSec;
  }

  public interface IView
  {
    string Name { get; }
    string ViewData { get; }
    string CameraData { get; }
  }

  public enum StatusCode
  {
    Ok,
    Unauthorized,
    ConnectionBlocked,
    ConnectionFailure,
    ServerError
  }

  public class Status
  {
    public StatusCode Code { get; set; }
    public string Message { get; set; }
  }

  public interface IStatusProvider
  {
    uint GetFarmId();
    string GetVendorType();
    DateTime GetServerLocalTime();
    Status GetStatus();

    /// <returns>the plate-recognition version; "0.0.0.0" when there is none</returns>
    string GetLprVersion();
  }

  public class ServerInfo
  {
    public string Name;
    public string Address;
    public int Port;
  }

  public interface IFarmRepository
  {
    /// <returns>the farm's servers, each with the address that the client can reach</returns>
    ServerInfo[] GetServerList(IPAddress clientAddress);
    /// <summary>
    /// With no client address given, this overload has no address to choose a reachable server
    /// address by.
    /// </summary>
    ServerInfo[] GetServerList();
  }

  public static class BridgeUtilities
  {
    public static string GetServerId()
    {
      // Environment.MachineName is the local computer's NetBIOS name, so every process on one
      // machine reports the same id.
      return Environment.MachineName;
    }
  }

  public interface ISessionContextAccessor
  {
    void ClearSession();
  }

  public interface IThinClientUpdater
  {
    bool InVideoWall(string id);
    void SetThinClientConnectionStatus(string id, bool connected);
    void NotifyThinClientUpdated(string id);
  }

  public interface IVideoProxy
  {
    int ListeningPort { get; }
  }

  public interface ISubscriptionHandler
  {
    /// <summary>
    /// This bool test on the service id is separate from Subscribe, so a set of handlers can be
    /// searched for one that fits before subscribing.
    /// </summary>
    bool CanHandle(string serviceId);
    string Subscribe(string clientId, string user, string[] events, IDictionary<string, object> data);

    /// <exception cref="SubscriptionNotFoundException">the handler has no such subscription</exception>
    void UpdateSubscription(string id, string user, string[] events, IDictionary<string, object> data);
    /// <summary>
    /// This returns a bool, while UpdateSubscription documents that it throws
    /// SubscriptionNotFoundException.
    /// </summary>
    bool Unsubscribe(string id);
  }

  public class SubscriptionNotFoundException : Exception
  {
    /// <summary>
    /// For id "42" the message is "No subscription with id 42".
    /// </summary>
    public SubscriptionNotFoundException(string id) : base(string.Format("No subscription with id {0}", id)) { }
  }

  public interface IFarmClaimResolver
  {
    /// <returns>the names of the rights the identity holds on the farm</returns>
    IEnumerable<string> GetRights(IIdentity identity, ISecurityObject farm);
  }

  public interface ICameraClaimResolver
  {
    /// <returns>the names of the rights the identity holds on the camera</returns>
    IEnumerable<string> GetRights(IIdentity identity, ICamera camera);
  }

  public interface IDependencyContainer
  {
    ILicense License { get; }
    IStatusProvider StatusProvider { get; }
    IAlarmRepository AlarmRepository { get; }
    IPlateRepository PlateRepository { get; }
    ICameraRepository CameraRepository { get; }
    IDioRepository DioRepository { get; }
    IRuleRepository RuleRepository { get; }
    IRepository<ICarousel, string> CarouselRepository { get; }
    IRepository<IView, string> ViewRepository { get; }
    IFarmRepository FarmRepository { get; }
    /// <summary>
    /// The farm as a security object.
    /// </summary>
    ISecurityObject Farm { get; }
    IFarmClaimResolver FarmClaimResolver { get; }
    ICameraClaimResolver CameraClaimResolver { get; }
    IDioClaimResolver DioClaimResolver { get; }
    IRuleClaimResolver RuleClaimResolver { get; }
    IAlarmClaimResolver AlarmClaimResolver { get; }
    /// <summary>
    /// The platform's user name and password validator: its Validate method returns nothing and
    /// rejects credentials by throwing.
    /// </summary>
    UserNamePasswordValidator Authenticator { get; }
    ISessionContextAccessor SessionContextModifier { get; }
    IThinClientUpdater ThinClientUpdater { get; }
  }
}

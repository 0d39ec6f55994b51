/*
 * Extends the service authorization manager so that every request is judged by the platform's own
 * policies, followed by license, farm, camera, digital I/O, alarm and rule policies. Code running
 * outside a service call can set a per-thread context for a named user, or for a test user backed
 * by stubs, and must clear it afterwards. Current prefers that per-thread context over the service
 * security context. CurrentUsername reads the first identity from whichever context is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using Calrotor.MobileBridge.Stubs;
using SecurityLib;

namespace Calrotor.MobileBridge.WebService.Authorization
{
  public class AuthorizationManager : ServiceAuthorizationManager
  {
    /// <summary>
    /// Per thread, so one thread acting as a user does not change what other threads see.
    /// </summary>
    [ThreadStatic]
    private static AuthorizationContext _context;

    private readonly IAuthorizationPolicy[] _customPolicies;

    public AuthorizationManager(ILicense license, ISecurityObject farm, IFarmClaimResolver farmClaimResolver, ICameraRepository cameraRepository, ICameraClaimResolver cameraClaimResolver, IDioRepository dioRepository, IDioClaimResolver dioClaimResolver, IRuleRepository ruleRepository, IRuleClaimResolver ruleClaimResolver, IAlarmClaimResolver alarmClaimResolver, ISessionContextAccessor sessionContextAccessor)
    {
      // Built once and shared by every evaluation; the camera repository feeds both the camera and
      // the alarm policies.
      _customPolicies = new IAuthorizationPolicy[]
        {
          new BridgeLicensedPolicy(license),
          new FarmAuthorizationPolicy(farm, farmClaimResolver, sessionContextAccessor),
          new CameraAuthorizationPolicy(cameraRepository, cameraClaimResolver, sessionContextAccessor),
          new DioAuthorizationPolicy(dioRepository, dioClaimResolver, sessionContextAccessor),
          new AlarmAuthorizationPolicy(cameraRepository, alarmClaimResolver, sessionContextAccessor),
          new RuleAuthorizationPolicy(ruleRepository, ruleClaimResolver, sessionContextAccessor)
        };
    }

    protected override ReadOnlyCollection<IAuthorizationPolicy> GetAuthorizationPolicies(OperationContext operationContext)
    {
      var basePolicies = base.GetAuthorizationPolicies(operationContext);
      return MergeAuthorizationPolicies(basePolicies);
    }

    /// <summary>
    /// Base policies come first and the custom ones after them, in the order set in the
    /// constructor.
    /// </summary>
    protected ReadOnlyCollection<IAuthorizationPolicy> MergeAuthorizationPolicies(ReadOnlyCollection<IAuthorizationPolicy> basePolicies)
    {
      var policies = new List<IAuthorizationPolicy>(basePolicies);
      policies.AddRange(_customPolicies);
      return policies.AsReadOnly();
    }

    protected static ReadOnlyCollection<IAuthorizationPolicy> GetBasePolicies(string user)
    {
      // The None validator accepts any password, so this yields identity policies for the name
      // with an empty password and checks no credentials.
      var authenticator = new CustomUserNameSecurityTokenAuthenticator(UserNamePasswordValidator.None);
      var tokenProvider = new UserNameSecurityTokenProvider(user, string.Empty);

      var token = tokenProvider.GetToken(TimeSpan.FromSeconds(1));
      return authenticator.ValidateToken(token);
    }

    public void UseUser(string user)
    {
      var basePolicies = GetBasePolicies(user);
      // Stays in force on this thread until ClearUser runs, which is why the event handlers pair
      // the two in try/finally.
      Current = AuthorizationContext.CreateDefaultAuthorizationContext(MergeAuthorizationPolicies(basePolicies));
    }

    public static void UseTestUser()
    {
      // Uses stub repositories holding a single camera, and null session accessors, in place of
      // injected dependencies.
      var policies = new List<IAuthorizationPolicy>(GetBasePolicies("Test User"));
      var repo = new StubCameraRepository();
      repo.Add(new StubCamera("1", "Camera 1"));

      policies.AddRange(new IAuthorizationPolicy[]
        {
          new BridgeLicensedPolicy(new UnrestricedLicense()),
          new FarmAuthorizationPolicy(new StubFarm(), new FarmClaimResolver(), null),
          new CameraAuthorizationPolicy(repo, new CameraClaimResolver(), null),
          new DioAuthorizationPolicy(new StubDioRepository(), new StubDioClaimResolver(), null),
          new AlarmAuthorizationPolicy(repo, new StubAlarmClaimResolver(), null),
          new RuleAuthorizationPolicy(new StubRuleRepository(), new StubRuleClaimResolver(), null),
        });

      Current = AuthorizationContext.CreateDefaultAuthorizationContext(policies);
    }

    public static void ClearUser()
    {
      Current = null;
    }

    public static AuthorizationContext Current
    {
      get
      {
        // An explicit per-thread context wins; otherwise the service call's context is used, or
        // null when there is none.
        if (_context != null)
          return _context;

        var context = ServiceSecurityContext.Current;
        return context == null ? null : context.AuthorizationContext;
      }
      private set
      {
        _context = value;
      }
    }

    public static string CurrentUsername
    {
      get
      {
        List<IIdentity> identities = Current.Properties["Identities"] as List<IIdentity>;
        string username = identities.FirstOrDefault()?.Name;

        // A name that parses as Base64 is replaced by its UTF-8 decoding; any other name, or a
        // null one, throws here and is returned unchanged.
        try
        {
          username = Encoding.UTF8.GetString(Convert.FromBase64String(username));
        }
        catch { }

        return username;
      }
    }
  }
}

/*
 * Concrete policies plug into the base policy's Evaluate: one records the licence state, and the
 * rest build claims for each secured item. Each claim policy walks its repository, asks a resolver
 * for the caller's rights on every item, and passes them with a claim type and the item's id to
 * CustomClaims.Create. ToList materializes the result, so every resolver call finishes inside the
 * base's try block, before the session is cleared. The two resolvers shown look up rights by the
 * identity's name.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Linq;
using System.Security.Principal;
using SecurityLib;

namespace Calrotor.MobileBridge.WebService.Authorization
{
  /// <summary>
  /// Records whether the bridge may serve requests; the other policies grant no right when it may not.
  /// </summary>
  public class BridgeLicensedPolicy : AuthorizationPolicy
  {
    private readonly ILicense _license;

    public BridgeLicensedPolicy(ILicense license)
      : base(null)
    {
      if (license == null) throw new ArgumentNullException("license");
      _license = license;
    }

    /// <summary>
    /// Replaces the whole base flow, so EvaluateClaims below is never reached through this method;
    /// the flag is read fresh from the licence and rewritten on every evaluation.
    /// </summary>
    public override bool Evaluate(EvaluationContext evaluationContext, ref object state)
    {
      evaluationContext.Properties[LicensedProperty] = _license.CanServiceRequest();
      return true;
    }

    protected override List<Claim> EvaluateClaims(IIdentity identity)
    {
      return new List<Claim>();
    }
  }

  public class FarmAuthorizationPolicy : AuthorizationPolicy
  {
    private readonly ISecurityObject _farm;
    private readonly IFarmClaimResolver _resolver;

    public FarmAuthorizationPolicy(ISecurityObject farm, IFarmClaimResolver resolver, ISessionContextAccessor sessionContextAccessor)
      : base(sessionContextAccessor)
    {
      if (farm == null) throw new ArgumentNullException("farm");
      if (resolver == null) throw new ArgumentNullException("resolver");
      _farm = farm;
      _resolver = resolver;
    }

    /// <summary>
    /// Rights come from the single farm given at construction, so the result does not depend on any
    /// repository.
    /// </summary>
    protected override List<Claim> EvaluateClaims(IIdentity identity)
    {
      return CustomClaims.Create(CustomClaims.FarmClaimType, string.Empty, _resolver.GetRights(identity, _farm)).ToList();
    }
  }

  public class CameraAuthorizationPolicy : AuthorizationPolicy
  {
    private readonly ICameraRepository _repository;
    private readonly ICameraClaimResolver _resolver;

    public CameraAuthorizationPolicy(ICameraRepository repository, ICameraClaimResolver resolver, ISessionContextAccessor sessionContextAccessor)
      : base(sessionContextAccessor)
    {
      if (repository == null) throw new ArgumentNullException("repository");
      if (resolver == null) throw new ArgumentNullException("resolver");
      _repository = repository;
      _resolver = resolver;
    }

    protected override List<Claim> EvaluateClaims(IIdentity identity)
    {
      // Makes one resolver call per camera on every evaluation, so the work grows with the number
      // of cameras; each claim is tagged with its camera's id.
      return _repository.GetAllCameras()
        .SelectMany(camera => CustomClaims.Create(CustomClaims.CameraClaimType, camera.Id, _resolver.GetRights(identity, camera)))
        .ToList();
    }
  }

  public class DioAuthorizationPolicy : AuthorizationPolicy
  {
    private readonly IDioRepository _repository;
    private readonly IDioClaimResolver _resolver;

    public DioAuthorizationPolicy(IDioRepository repository, IDioClaimResolver resolver, ISessionContextAccessor sessionContextAccessor)
      : base(sessionContextAccessor)
    {
      if (repository == null) throw new ArgumentNullException("repository");
      if (resolver == null) throw new ArgumentNullException("resolver");
      _repository = repository;
      _resolver = resolver;
    }

    protected override List<Claim> EvaluateClaims(IIdentity identity)
    {
      // Cast lets the inputs and outputs join one IDioAbstract sequence, so both kinds get the
      // same claim type, DioClaimType.
      return _repository.GetAllDigitalInputs().Cast<IDioAbstract>()
        .Concat(_repository.GetAllDigitalOutputs())
        .SelectMany(dio => CustomClaims.Create(CustomClaims.DioClaimType, dio.Id, _resolver.GetRights(identity, dio)))
        .ToList();
    }
  }

  public class RuleAuthorizationPolicy : AuthorizationPolicy
  {
    private readonly IRuleRepository _repository;
    private readonly IRuleClaimResolver _resolver;

    public RuleAuthorizationPolicy(IRuleRepository repository, IRuleClaimResolver resolver, ISessionContextAccessor sessionContextAccessor)
      : base(sessionContextAccessor)
    {
      if (repository == null) throw new ArgumentNullException("repository");
      if (resolver == null) throw new ArgumentNullException("resolver");
      _repository = repository;
      _resolver = resolver;
    }

    protected override List<Claim> EvaluateClaims(IIdentity identity)
    {
      // Follows the same per-item pattern as the cameras, with claims keyed by each rule's id.
      return _repository.GetAllRules()
        .SelectMany(rule => CustomClaims.Create(CustomClaims.RuleClaimType, rule.Id, _resolver.GetRights(identity, rule)))
        .ToList();
    }
  }

  /// <summary>
  /// Answers from the farm's own security object.
  /// </summary>
  public class FarmClaimResolver : IFarmClaimResolver
  {
    public IEnumerable<string> GetRights(IIdentity identity, ISecurityObject farm)
    {
      // Rights are matched by identity.Name alone, so identities with the same name get the same
      // rights.
      return farm.GetRights(identity.Name);
    }
  }

  /// <summary>
  /// Answers from the camera, which is a security object of its own.
  /// </summary>
  public class CameraClaimResolver : ICameraClaimResolver
  {
    public IEnumerable<string> GetRights(IIdentity identity, ICamera camera)
    {
      // Uses the same name-based lookup, asked of each camera individually.
      return camera.GetRights(identity.Name);
    }
  }
}

/*
 * Base for WCF authorization policies that turn the caller's first identity into a system-issued
 * claim set. Evaluate reads the licence flag that another policy leaves in the shared evaluation
 * properties, asks the subclass for claims, then clears any session the subclass opened.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Linq;
using System.Security.Principal;

namespace Calrotor.MobileBridge.WebService.Authorization
{
  /// <summary>
  /// Adds the claims that EvaluateClaims finds for the caller's identity, unless the bridge is unlicensed
  /// (see BridgeLicensedPolicy, which is evaluated before the others).
  /// </summary>
  public abstract class AuthorizationPolicy : IAuthorizationPolicy
  {
    /// <summary>
    /// Key into the shared evaluation properties; the stored value must be a bool, or the cast in
    /// IsLicensed throws.
    /// </summary>
    protected const string LicensedProperty = "BridgeLicensed";

    private readonly ISessionContextAccessor _sessionContextAccessor;
    /// <summary>
    /// Generated per instance, so two policies of the same type still have distinct ids.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString();

    protected AuthorizationPolicy(ISessionContextAccessor sessionContextAccessor)
    {
      _sessionContextAccessor = sessionContextAccessor;
    }

    public string Id
    {
      get { return _id; }
    }

    public ClaimSet Issuer
    {
      get { return ClaimSet.System; }
    }

    public virtual bool Evaluate(EvaluationContext evaluationContext, ref object state)
    {
      var identity = GetIdentity(evaluationContext);
      // Returning true without adding a claim set gives the caller no claims from this policy; a
      // missing licence flag counts as unlicensed.
      if (identity == null || !IsLicensed(evaluationContext))
        return true;

      try
      {
        // ClearSession runs even if EvaluateClaims throws; it is skipped for the licence policy,
        // which passes a null accessor.
        evaluationContext.AddClaimSet(this, new DefaultClaimSet(Issuer, EvaluateClaims(identity)));
      }
      finally
      {
        // the resolvers may have opened a session on the farm for this identity
        if (_sessionContextAccessor != null)
          _sessionContextAccessor.ClearSession();
      }
      return true;
    }

    protected abstract List<Claim> EvaluateClaims(IIdentity identity);

    private static bool IsLicensed(EvaluationContext evaluationContext)
    {
      object licensed;
      return evaluationContext.Properties.TryGetValue(LicensedProperty, out licensed) && (bool) licensed;
    }

    private static IIdentity GetIdentity(EvaluationContext evaluationContext)
    {
      object identities;
      if (!evaluationContext.Properties.TryGetValue("Identities", out identities))
        return null;
      // Only the first identity is used, and any value that is not an IList of identities yields
      // null.
      var list = identities as IList<IIdentity>;
      return list == null ? null : list.FirstOrDefault();
    }
  }
}

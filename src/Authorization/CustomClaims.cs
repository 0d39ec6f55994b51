/*
 * Builds rights as claims and tests whether the current authorization context holds one. A right
 * is a Claim whose Right is RightsNamespace plus the right's name, and ExtensionsHelper searches
 * every claim set of AuthorizationManager.Current for a claim of a given type that passes a
 * caller's predicate. Checks match only when they build the right string the same way.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.Linq;

namespace Calrotor.MobileBridge.WebService.Authorization
{
  /// <summary>
  /// A right is a claim: its type names what it is on (camera, alarm, dio, rule, farm), its resource the
  /// item's id, its right http://schemas.ixtano.com/rights/ and the right's name.
  /// </summary>
  public static class CustomClaims
  {
    public const string CameraClaimType = "http://schemas.ixtano.com/claims/camera";
    public const string AlarmClaimType = "http://schemas.ixtano.com/claims/alarm";
    public const string DioClaimType = "http://schemas.ixtano.com/claims/dio";
    public const string RuleClaimType = "http://schemas.ixtano.com/claims/rule";
    public const string FarmClaimType = "http://schemas.ixtano.com/claims/farm";
    public const string RightsNamespace = "http://schemas.ixtano.com/rights/";

    public static Claim Create(string claimType, string resource, string rightName)
    {
      // For example, CameraClaimType, resource "7" and "live-footage" give a claim whose right is
      // RightsNamespace followed by live-footage.
      return new Claim(claimType, resource, RightsNamespace + rightName);
    }

    public static IEnumerable<Claim> Create(string claimType, string resource, IEnumerable<string> rightNames)
    {
      // Select is lazy, so new Claim objects are built each time the result is enumerated.
      return rightNames.Select(rightName => Create(claimType, resource, rightName));
    }

    public static Claim CreateViewAlarmClaim()
    {
      // The resource is the empty string, so a lookup by resource finds these claims only with an
      // empty id.
      return Create(AlarmClaimType, string.Empty, "view-alarm");
    }

    public static Claim CreateAcknowledgeAlarmClaim()
    {
      return Create(AlarmClaimType, string.Empty, "ack-alarm");
    }

    public static Claim CreateCommentOnAlarmClaim()
    {
      return Create(AlarmClaimType, string.Empty, "comment-alarm");
    }
  }

  public static class ExtensionsHelper
  {
    public static bool HasClaim(Func<Claim, bool> predicate, string claimType)
    {
      var context = AuthorizationManager.Current;
      // Gives false when there is no current context; otherwise gives true at the first claim, in
      // any set, that has the type and passes the predicate.
      return context != null && context.ClaimSets.Any(set => set.Any(claim => claim.ClaimType == claimType && predicate(claim)));
    }

    public static bool HasClaim(string resource, Func<Claim, bool> predicate, string claimType)
    {
      // object.Equals compares two strings by value, and a null resource matches a null id.
      return HasClaim(claim => Equals(claim.Resource, resource) && predicate(claim), claimType);
    }
  }
}

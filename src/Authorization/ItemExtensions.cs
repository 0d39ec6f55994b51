/*
 * Authorization checks written as extension methods on cameras, rules, digital inputs and outputs,
 * and the farm. Camera, rule and dio checks pass ExtensionsHelper.HasClaim the item's Id as
 * resource, the claim type for that kind of item and a predicate on the claim's right. Has methods
 * return the answer. Ensure methods turn a false into a WebFaultException with status 403
 * Forbidden. A right matches only when the whole right string equals RightsNamespace plus the
 * name.
 */
using System;
using System.IdentityModel.Claims;
using System.Net;
using System.ServiceModel.Web;
using SecurityLib;

namespace Calrotor.MobileBridge.WebService.Authorization
{
  public static class CameraExtensions
  {
    public static bool HasClaim(this ICamera camera)
    {
      // Any camera claim for this id counts, whatever right it carries.
      return ExtensionsHelper.HasClaim(camera.Id, claim => true, CustomClaims.CameraClaimType);
    }

    public static void EnsureHasClaim(this ICamera camera)
    {
      if (!camera.HasClaim())
        throw new WebFaultException(HttpStatusCode.Forbidden);
    }

    public static bool HasPerformBasicAccessRight(this ICamera camera)
    {
      return camera.HasRight("perform-basic-access");
    }

    public static bool HasLiveFootageRight(this ICamera camera)
    {
      return camera.HasRight("live-footage");
    }

    public static bool HasHistoricFootageRight(this ICamera camera)
    {
      return camera.HasRight("historic-footage");
    }

    public static bool HasListenToCameraRight(this ICamera camera)
    {
      return camera.HasRight("listen-to-camera");
    }

    public static bool HasPerformPTZRight(this ICamera camera)
    {
      return camera.HasRight("perform-ptz");
    }

    public static bool HasUsePTZPresetsRight(this ICamera camera)
    {
      return camera.HasRight("use-ptz-presets");
    }

    public static void EnsureHasLiveFootageRight(this ICamera camera)
    {
      camera.EnsureHasRight("live-footage");
    }

    public static void EnsureHasHistoricFootageRight(this ICamera camera)
    {
      camera.EnsureHasRight("historic-footage");
    }

    public static void EnsureHasPerformPTZRight(this ICamera camera)
    {
      camera.EnsureHasRight("perform-ptz");
    }

    public static void EnsureHasUsePTZPresetsRight(this ICamera camera)
    {
      camera.EnsureHasRight("use-ptz-presets");
    }

    private static void EnsureHasRight(this ICamera camera, string rightName)
    {
      // Every public Ensure method for cameras goes through here, so each denied right gives the
      // same 403 fault.
      if (!camera.HasRight(rightName))
        throw new WebFaultException(HttpStatusCode.Forbidden);
    }

    private static bool HasRight(this ICamera camera, string rightName)
    {
      // This is an exact, case-sensitive comparison: a claim holding "Live-Footage" does not
      // satisfy a check for "live-footage".
      return ExtensionsHelper.HasClaim(camera.Id, claim => claim.Right == CustomClaims.RightsNamespace + rightName, CustomClaims.CameraClaimType);
    }
  }

  public static class RuleExtensions
  {
    public static bool HasClaim(this IRule rule)
    {
      return ExtensionsHelper.HasClaim(rule.Id, claim => true, CustomClaims.RuleClaimType);
    }

    public static bool HasChangeRuleRight(this IRule rule)
    {
      // The right is written out in full rather than built from RightsNamespace, so it matches
      // only while that constant keeps its present value.
      return ExtensionsHelper.HasClaim(rule.Id, claim => claim.Right == "http://schemas.ixtano.com/rights/change-rule", CustomClaims.RuleClaimType);
    }
  }

  public static class DioExtensions
  {
    /// <summary>
    /// It takes IDioAbstract, so inputs and outputs share this check, and the caller supplies the
    /// whole test of the claim.
    /// </summary>
    public static bool HasClaim(this IDioAbstract dio, Func<Claim, bool> predicate)
    {
      return ExtensionsHelper.HasClaim(dio.Id, predicate, CustomClaims.DioClaimType);
    }

    public static bool HasChangeOutputStateRight(this IDigitalOutput output)
    {
      return output.HasClaim(claim => claim.Right == "http://schemas.ixtano.com/rights/change-output-state");
    }
  }

  public static class FarmExtensions
  {
    public static void EnsureHasExportVideoRight(this ISecurityObject farm)
    {
      // Throws 403 unless some claim of the farm type carries the export-video right.
      if (!ExtensionsHelper.HasClaim(claim => claim.Right == "http://schemas.ixtano.com/rights/export-video", CustomClaims.FarmClaimType))
        throw new WebFaultException(HttpStatusCode.Forbidden);
    }
  }
}

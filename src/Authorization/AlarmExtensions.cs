/*
 * Gates alarm operations on rights. Each public Has method reports whether the caller holds the
 * right URI for viewing, acknowledging or commenting. Each Ensure method turns a missing right
 * into an HTTP 403 fault. Both families go through the private HasRight, which passes
 * ExtensionsHelper.HasClaim a predicate matching that URI together with the alarm claim type.
 */
using System.IdentityModel.Claims;
using System.Net;
using System.ServiceModel.Web;
using System.Security;

namespace Calrotor.MobileBridge.WebService.Authorization
{
  public static class AlarmExtensions
  {
    /// <summary>
    /// Throwing WebFaultException lets the web endpoint answer with status 403 Forbidden rather
    /// than a generic server error.
    /// </summary>
    private static void EnsureHasRight(this IAlarm alarm, string right)
    {
      if (!HasRight(alarm, right))
        throw new WebFaultException(HttpStatusCode.Forbidden);
    }

    public static void EnsureHasViewAlarmRight(this IAlarm alarm)
    {
      alarm.EnsureHasRight("http://schemas.ixtano.com/rights/view-alarm");
    }

    public static void EnsureHasAcknowledgeAlarmRight(this IAlarm alarm)
    {
      alarm.EnsureHasRight("http://schemas.ixtano.com/rights/ack-alarm");
    }

    public static void EnsureHasCommentAlarmRight(this IAlarm alarm)
    {
      alarm.EnsureHasRight("http://schemas.ixtano.com/rights/comment-alarm");
    }

    public static bool HasViewAlarmRight(this IAlarm alarm)
    {
      return alarm.HasRight("http://schemas.ixtano.com/rights/view-alarm");
    }

    public static bool HasAcknowledgeAlarmRight(this IAlarm alarm)
    {
      return alarm.HasRight("http://schemas.ixtano.com/rights/ack-alarm");
    }

    public static bool HasCommentAlarmRight(this IAlarm alarm)
    {
      return alarm.HasRight("http://schemas.ixtano.com/rights/comment-alarm");
    }

    private static bool HasRight(this IAlarm alarm, string right)
    {
      return ExtensionsHelper.HasClaim(claim => claim.Right == right, "http://schemas.ixtano.com/claims/alarm");
    }
  }
}

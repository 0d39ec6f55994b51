/*
 * Grants alarm claims to an identity by asking the resolver, camera by camera, whether it may
 * view, acknowledge or comment on alarms. The camera list is read from the repository on every
 * evaluation.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Security.Principal;

namespace Calrotor.MobileBridge.WebService.Authorization
{
  public class AlarmAuthorizationPolicy : AuthorizationPolicy
  {
    private readonly ICameraRepository _repository;
    private readonly IAlarmClaimResolver _resolver;

    public AlarmAuthorizationPolicy(ICameraRepository repository, IAlarmClaimResolver resolver, ISessionContextAccessor sessionContextAccessor)
      : base(sessionContextAccessor)
    {
      if (repository == null) throw new ArgumentNullException("repository");
      if (resolver == null) throw new ArgumentNullException("resolver");
      _repository = repository;
      _resolver = resolver;
    }

    protected override List<Claim> EvaluateClaims(IIdentity identity)
    {
      var claims = new List<Claim>();
      // A fresh list is built for each call, so the result follows the repository as it stands
      // when the policy is evaluated.
      EvaluateClaims(identity, claims, _repository.GetAllCameras());
      return claims;
    }

    /// <summary>
    /// The claims carry no camera, so each granting camera adds another copy: two cameras that both
    /// pass all three checks yield six claims.
    /// </summary>
    private void EvaluateClaims(IIdentity identity, List<Claim> results, IEnumerable<ICamera> cameras)
    {
      foreach (var camera in cameras)
      {
        if (_resolver.CanViewAlarm(identity, camera))
        {
          results.Add(CustomClaims.CreateViewAlarmClaim());
        }

        if (_resolver.CanAcknowledgeAlarm(identity, camera))
        {
          results.Add(CustomClaims.CreateAcknowledgeAlarmClaim());
        }

        if (_resolver.CanCommentOnAlarm(identity, camera))
        {
          results.Add(CustomClaims.CreateCommentOnAlarmClaim());
        }
      }
    }
  }
}

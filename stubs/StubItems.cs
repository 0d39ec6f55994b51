// Stand-ins that AuthorizationManager.UseTestUser builds for tests and tries: one camera, one digital
// output and one rule, on which the test user holds every right. UnrestricedLicense always grants; no
// start, setting or other stand-in uses it.
using System.Collections.Generic;
using System.Security.Principal;
using Calrotor.MobileBridge.CalrotorAdapter;
using SecurityLib;

namespace Calrotor.MobileBridge.Stubs
{
  public class UnrestricedLicense : ILicense
  {
    public bool CanServiceRequest()
    {
      return true;
    }
  }

  public class StubCamera : FarmCamera
  {
    public static readonly string[] AllRights = { "perform-basic-access", "live-footage", "historic-footage", "listen-to-camera", "perform-ptz", "use-ptz-presets" };

    public StubCamera(string id, string name)
      : base(new CameraData { Id = id, Name = name, Ptz = true, Audio = true }, user => AllRights)
    {
    }
  }

  public class StubCameraRepository : FarmCameraRepository
  {
    public StubCameraRepository()
      : base(new FarmCamera[0])
    {
    }
  }

  public class StubFarm : ISecurityObject
  {
    public IEnumerable<string> GetRights(string user)
    {
      return new[] { "export-video", "view-license-plate-log" };
    }
  }

  public class StubDioRepository : FarmDioRepository
  {
    public StubDioRepository()
      : base(new DioData[0], new[] { new DioData { Id = "1", DeviceId = "1", Name = "Output 1" } })
    {
    }
  }

  public class StubDioClaimResolver : IDioClaimResolver
  {
    public IEnumerable<string> GetRights(IIdentity identity, IDioAbstract dio)
    {
      return new[] { "observe-state", "change-output-state" };
    }
  }

  public class StubAlarmClaimResolver : IAlarmClaimResolver
  {
    public bool CanViewAlarm(IIdentity identity, ICamera camera)
    {
      return true;
    }

    public bool CanAcknowledgeAlarm(IIdentity identity, ICamera camera)
    {
      return true;
    }

    public bool CanCommentOnAlarm(IIdentity identity, ICamera camera)
    {
      return true;
    }
  }

  public class StubRuleRepository : FarmRuleRepository
  {
    public StubRuleRepository()
      : base(new[] { new RuleData { Id = "1", Name = "Rule 1" } })
    {
    }
  }

  public class StubRuleClaimResolver : IRuleClaimResolver
  {
    public IEnumerable<string> GetRights(IIdentity identity, IRule rule)
    {
      return new[] { "view-rule", "change-rule" };
    }
  }
}

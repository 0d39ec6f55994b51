/*
 * Checks which rights the authorization managers grant and how the event server answers logins and
 * commands. Most tests pick a manager, set the current user with UseUser, then ask cameras,
 * outputs, rules and the farm for claims. The current user is static, so each test clears it when
 * done. The event test uses the shared farm's running servers instead of building its own.
 */
using System.IdentityModel.Claims;
using System.Linq;
using Calrotor.MobileBridge.Stubs;
using Calrotor.MobileBridge.WebService.Authorization;
using Xunit;

namespace Calrotor.MobileBridge.WebService.Tests
{
  [Collection("farm")]
  public class AuthorizationTests
  {
    /// <summary>
    /// The collection fixture's farm, whose web and event servers are already running; the event
    /// test talks to it over TCP.
    /// </summary>
    private readonly Farm _shared;

    public AuthorizationTests(SharedFarm shared)
    {
      _shared = shared.Farm;
    }

    /// <summary>
    /// True when HasClaim finds, of the given claim type on the given resource, a claim whose Right
    /// is the rights namespace followed by the right name, such as view-alarm.
    /// </summary>
    private static bool HasRight(string claimType, string resource, string right)
    {
      return ExtensionsHelper.HasClaim(resource, claim => claim.Right == CustomClaims.RightsNamespace + right, claimType);
    }

    private static bool HasFarmRight(string right)
    {
      return ExtensionsHelper.HasClaim(claim => claim.Right == CustomClaims.RightsNamespace + right, CustomClaims.FarmClaimType);
    }

    [Fact]
    public void UnlicensedBridgeGrantsNoRight()
    {
      using (var farm = new Farm())
      {
        // The factory's own manager, not LicensedManager, is in use: it records the user name yet
        // yields no camera, alarm or farm claim, even for Chief.
        farm.Factory.CreateAuthorizationManager().UseUser(Farm.Chief);
        Assert.Equal(Farm.Chief, AuthorizationManager.CurrentUsername);
        Assert.DoesNotContain(farm.Container.CameraRepository.GetAllCameras(), camera => camera.HasClaim());
        Assert.False(ExtensionsHelper.HasClaim(claim => true, CustomClaims.AlarmClaimType));
        Assert.False(HasFarmRight("export-video"));
      }
    }

    [Fact]
    public void BehindTheLicenceAUserHoldsTheDataFilesRights()
    {
      using (var farm = new Farm())
      {
        var cameras = farm.Container.CameraRepository;
        // Under LicensedManager, Guard gets basic and live access to Entrance only, and views
        // alarms without acknowledging them. Guard may observe out-1 and holds a claim on rule 7,
        // but may change neither.
        farm.LicensedManager().UseUser(Farm.Guard);
        Assert.Equal(Farm.Guard, AuthorizationManager.CurrentUsername);

        var entrance = cameras.GetById(Farm.Entrance);
        Assert.True(entrance.HasPerformBasicAccessRight());
        Assert.True(entrance.HasLiveFootageRight());
        Assert.False(entrance.HasHistoricFootageRight());
        Assert.False(entrance.HasPerformPTZRight());
        Assert.False(cameras.GetById(Farm.Parking).HasClaim());

        Assert.True(HasRight(CustomClaims.AlarmClaimType, string.Empty, "view-alarm"));
        Assert.False(HasRight(CustomClaims.AlarmClaimType, string.Empty, "ack-alarm"));
        Assert.True(HasRight(CustomClaims.DioClaimType, "out-1", "observe-state"));
        Assert.False(farm.Container.DioRepository.GetDigitalOutput("out-1").HasChangeOutputStateRight());
        Assert.False(HasRight(CustomClaims.DioClaimType, "out-2", "observe-state"));
        Assert.True(farm.Container.RuleRepository.GetRule("7").HasClaim());
        Assert.False(farm.Container.RuleRepository.GetRule("7").HasChangeRuleRight());
        Assert.False(farm.Container.RuleRepository.GetRule("8").HasClaim());
        Assert.False(HasFarmRight("view-license-plate-log"));

        // A second UseUser replaces Guard, and the same repositories now answer with Chief's wider
        // rights, such as historic footage on Parking.
        farm.LicensedManager().UseUser(Farm.Chief);
        Assert.True(cameras.GetById(Farm.Parking).HasHistoricFootageRight());
        Assert.True(HasRight(CustomClaims.AlarmClaimType, string.Empty, "comment-alarm"));
        Assert.True(farm.Container.DioRepository.GetDigitalOutput("out-2").HasChangeOutputStateRight());
        Assert.True(farm.Container.RuleRepository.GetRule("8").HasChangeRuleRight());
        Assert.True(HasFarmRight("export-video"));

        // entrance was fetched while Guard was current, yet after ClearUser it holds no claim, so
        // rights are checked against whoever is current at the time of the call.
        AuthorizationManager.ClearUser();
        Assert.False(entrance.HasClaim());
      }
    }

    [Fact]
    public void TheTestUserHoldsRightsOnCamera1()
    {
      // UseTestUser sets static state, so the finally clears it even when an assertion throws.
      try
      {
        AuthorizationManager.UseTestUser();
        var camera = new StubCamera("1", "Camera 1");
        Assert.True(camera.HasLiveFootageRight());
        Assert.True(camera.HasPerformPTZRight());
        Assert.True(HasFarmRight("view-license-plate-log"));
        Assert.False(new StubCamera("2", "Camera 2").HasClaim());
      }
      finally
      {
        AuthorizationManager.ClearUser();
      }
    }

    [Fact]
    public void TheEventServerAuthorizesUsersOfTheFarm()
    {
      var farm = _shared;
      {
        using (var client = farm.ConnectEvents())
        {
          // Credentials go as a Basic object. After a 200, the same connection accepts Subscribe
          // and Unsubscribe, while an unknown command gets 400.
          Assert.Contains("\"ResponseCode\":200", client.Authorize(Farm.Guard, "guard-pw"));
          Assert.Contains("\"ResponseCode\":200", client.Send("{\"Command\":\"Subscribe\",\"Type\":\"Camera\",\"IDs\":\"" + Farm.Entrance + "," + Farm.Parking + "\"}"));
          Assert.Contains("\"ResponseCode\":200", client.Send("{\"Command\":\"Unsubscribe\",\"Type\":\"Camera\",\"IDs\":\"" + Farm.Parking + "\"}"));
          Assert.Contains("\"ResponseCode\":400", client.Send("{\"Command\":\"Shout\",\"Type\":\"Camera\",\"IDs\":\"1\"}"));
        }
        using (var client = farm.ConnectEvents())
        {
          // A wrong password gets 401 and then nothing more: Read returns null once the server
          // closes or stays silent for the 20-second timeout.
          Assert.Contains("\"ResponseCode\":401", client.Authorize(Farm.Guard, "wrong-pw"));
          Assert.Null(client.Read());
        }
        using (var client = farm.ConnectEvents())
        {
          // A command sent before any Basic object is refused with 401 as well.
          Assert.Contains("\"ResponseCode\":401", client.Send("{\"Command\":\"Subscribe\",\"Type\":\"Camera\",\"IDs\":\"1\"}"));
          Assert.Null(client.Read());
        }
      }
    }
  }
}

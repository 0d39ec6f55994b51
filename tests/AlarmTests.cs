/*
 * Tests triggering and listing alarms on a farm built from the data file. The first test triggers
 * alarms over HTTP on the shared farm. It checks which event subscribers get the push and what
 * change right each one sees, then reads the stored alarm back from the container's repository.
 * The second test triggers alarms directly on the repository of a farm of its own, then switches
 * the current user and checks the lists the Alarms resource gives each user.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.Resources;
using Xunit;

namespace Calrotor.MobileBridge.WebService.Tests
{
  [Collection("farm")]
  public class AlarmTests
  {
    private readonly Farm _farm;

    public AlarmTests(SharedFarm shared)
    {
      _farm = shared.Farm;
    }

    [Fact]
    public void ATriggeredAlarmIsPushedToSubscribersWhoMayViewIt()
    {
      var farm = _farm;
      using (var client = farm.Client())
      using (var stranger = new HttpClient { BaseAddress = farm.BaseUri })
      using (var unauthorized = farm.ConnectEvents(true))
      using (var byCamera = farm.Subscribed(Farm.Guard, "guard-pw", "Camera", Farm.Entrance))
      using (var byRule = farm.Subscribed(Farm.Chief, "chief-pw", "Rule", "7"))
      using (var otherCamera = farm.Subscribed(Farm.Chief, "chief-pw", "Camera", Farm.Parking))
      using (var withoutRights = farm.Subscribed(Farm.NoRights, "none-pw", "Camera", Farm.Entrance))
      {
        stranger.DefaultRequestHeaders.UserAgent.ParseAdd("Stranger/1.0");
        // This client sets no credentials, and the repository check below shows that its trigger
        // creates no alarm.
        stranger.PutAsync("/alarms/1/7/Stranger/here/trigger", new StringContent("null", Encoding.UTF8, "text/plain")).Wait();
        // The path gives device 1, policy 7, then "Door" and "forced", which show up joined as the
        // name "Door forced" on the Entrance camera.
        var trigger = client.PutAsync("/alarms/1/7/Door/forced/trigger", new StringContent("null", Encoding.UTF8, "text/plain")).Result;
        Assert.Equal(HttpStatusCode.OK, trigger.StatusCode);

        var pushed = byCamera.Read();
        Assert.Contains("\"Name\":\"Door forced\"", pushed);
        Assert.Contains("\"CameraId\":\"" + Farm.Entrance + "\"", pushed);
        // The guard, subscribed by camera, may see the alarm but gets CanChange false, while the
        // chief, subscribed by rule 7, gets true.
        Assert.Contains("\"CanChange\":false", pushed);
        Assert.Contains("\"CanChange\":true", byRule.Read());
        // Read(1000) gives null when nothing arrives within the wait, so neither the chief's
        // Parking subscription nor the NoRights user may receive this alarm.
        Assert.Null(otherCamera.Read(1000));
        Assert.Null(withoutRights.Read(1000));

        Assert.DoesNotContain(farm.Container.AlarmRepository.FindAllOn(DateTime.Today), a => a.Name == "Stranger here");
        var alarm = farm.Container.AlarmRepository.FindAllOn(DateTime.Today).Single(a => a.Name == "Door forced");
        Assert.Equal(7, alarm.PolicyId);
        using (var thumbnail = alarm.Thumbnail)
          Assert.Equal(640, thumbnail.Width);
      }
    }

    [Fact]
    public void TheListHoldsTheAlarmsTheUserMayViewNewestFirstUpToTheLimit()
    {
      // A farm of its own, disposed at the end, keeps the shared farm's alarms out of the ids and
      // counts asserted here.
      using (var farm = new Farm())
      {
        var repository = farm.Container.AlarmRepository;
        foreach (var policy in new[] { 7, 7, 8, 7, 7 })
        {
          repository.TriggerAlarm(1, policy, "Motion", policy.ToString());
          // The pause gives each alarm its own timestamp, so the newest-first order checked below
          // is fixed.
          Thread.Sleep(20);
        }
        repository.TriggerAlarm(2, 7, "Parking", "motion");
        // With a limit of 3, each list below holds at most three alarms.
        var alarms = new Alarms(repository, 3);
        var today = DateTime.Today;

        farm.LicensedManager().UseUser(Farm.Guard);
        var seen = alarms.AlarmsOnDate(today);
        // Of ids 1 to 6, the guard is not shown 3 (policy 8) or 6 (device 2), so the three newest
        // left are 5, 4 and 2.
        Assert.Equal(new[] { "5", "4", "2" }, seen.Select(a => a.Id));
        // Compared as ordinal strings, the timestamps must never rise from one alarm to the next.
        Assert.True(seen.Zip(seen.Skip(1), (newer, older) => string.CompareOrdinal(newer.Timestamp, older.Timestamp) >= 0).All(ordered => ordered));
        Assert.Empty(alarms.AlarmsOnDate(today.AddDays(-1)));

        var since = DateTimeOffset.Now;
        repository.FindOn(today, "1").Comment = "checked";
        // Only alarm 1 was changed after since, so the filter keeps it alone.
        Assert.Equal(new[] { "1" }, alarms.AlarmsOnDate(today, alarm => alarm.ModifiedSince(since)).Select(a => a.Id));

        farm.LicensedManager().UseUser(Farm.Chief);
        // The chief is shown all six alarms here, so the list is simply the three newest.
        Assert.Equal(new[] { "6", "5", "4" }, alarms.AlarmsOnDate(today).Select(a => a.Id));

        farm.LicensedManager().UseUser(Farm.NoRights);
        Assert.Empty(alarms.AlarmsOnDate(today));
        // The user is held by the static AuthorizationManager, so it is cleared to keep it from
        // carrying into other tests.
        AuthorizationManager.ClearUser();
      }
    }
  }
}

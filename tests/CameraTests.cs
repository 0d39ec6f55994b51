/*
 * Checks that the Cameras resource lists only the cameras the current user may see, with the links
 * each entry carries, while the user switches between Chief, Guard and NoRights under the licensed
 * manager.
 */
using System.Linq;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.Resources;
using Xunit;

namespace Calrotor.MobileBridge.WebService.Tests
{
  [Collection("farm")]
  public class CameraTests
  {
    [Fact]
    public void TheListsHoldTheCamerasTheUserMaySeeWithLinksToTheHost()
    {
      using (var farm = new Farm())
      {
        // The second argument is the host that starts each tracker link; those links end in 1
        // rather than the camera id.
        var cameras = new Cameras(farm.Container.CameraRepository, "192.0.2.10");

        farm.LicensedManager().UseUser(Farm.Chief);
        var all = cameras.GetAll();
        Assert.Equal(new[] { "Entrance", "Parking" }, all.Select(c => c.Name));
        var entrance = all[0];
        Assert.Equal("/cameras/" + Farm.Entrance, entrance.Link);
        Assert.Equal("/cameras/" + Farm.Entrance + "/thumbnail", entrance.ThumbnailLink);
        Assert.Equal("/cameras/" + Farm.Entrance + "/footage/live", entrance.LiveFootageLink);
        Assert.Equal("/cameras/" + Farm.Entrance + "/location", entrance.LocationLink);
        Assert.Equal("/cameras/" + Farm.Entrance + "/locationPresets", entrance.LocationPresetsLink);
        Assert.Equal("192.0.2.10:8090/live/1", entrance.LiveTrackerLink);
        Assert.Equal("192.0.2.10:8090/hist/1", entrance.HistTrackerLink);
        Assert.Equal("rtsp://localhost:554/entrance/main", entrance.Streams.Single().Url);
        // Parking, the second entry, gets no LocationLink at all.
        Assert.Null(all[1].LocationLink);
        Assert.True(cameras.GetAllWithRights().All(c => c.PerformPTZRight && c.HistoricFootageRight));

        // Guard sees Entrance alone, and in the rights list it has none of PTZ, presets or
        // historic footage.
        farm.LicensedManager().UseUser(Farm.Guard);
        Assert.Equal(new[] { Farm.Entrance }, cameras.GetAll().Select(c => c.Id));
        var withRights = cameras.GetAllWithRights().Single();
        Assert.False(withRights.PerformPTZRight || withRights.UsePTZPresetsRight || withRights.HistoricFootageRight);

        // A user with no rights gets empty lists, not an error.
        farm.LicensedManager().UseUser(Farm.NoRights);
        Assert.Empty(cameras.GetAll());
        Assert.Empty(cameras.GetAllWithRights());
        AuthorizationManager.ClearUser();
      }
    }
  }
}

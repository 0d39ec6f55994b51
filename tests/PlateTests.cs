/*
 * Checks plate recognition: reads parsed from a reads file, pushes of new reads to event
 * subscribers, and the plate database, plate lists and regions over HTTP. The file test builds its
 * own farm on a temporary file. The others use the shared farm; the push test appends to its reads
 * file, and random GUIDs keep their database entries apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Calrotor.MobileBridge.CalrotorAdapter;
using Calrotor.MobileBridge.WebService.Resources;
using Xunit;

namespace Calrotor.MobileBridge.WebService.Tests
{
  [Collection("farm")]
  public class PlateTests
  {
    private readonly Farm _farm;

    public PlateTests(SharedFarm shared)
    {
      _farm = shared.Farm;
    }

    /// <summary>
    /// One line of a reads file holds five semicolon-separated fields: camera number, plate, two
    /// fixed fields and the time in RFC 3339.
    /// </summary>
    private static string Read(int camera, string plate, DateTimeOffset time)
    {
      return string.Format("{0};{1};DK;90;{2}\n", camera, plate, time.ToRFC3339());
    }

    /// <summary>
    /// Blocks on the PUT; the values go in the path, and the body is the text null.
    /// </summary>
    private static HttpResponseMessage Put(HttpClient client, string path)
    {
      return client.PutAsync(path, new StringContent("null", Encoding.UTF8, "text/plain")).Result;
    }

    [Fact]
    public void TheReadsFilesHistoryIsListedNewestFirstUpToTheLimit()
    {
      var file = Path.GetTempFileName();
      var now = DateTimeOffset.Now;
      // Among the reads, BB222 is at −1 min, CC333 at −2, AA111 at −3 and EE555 at −4. With a
      // limit of 3 the list is BB222, CC333, AA111, so EE555 is cut as the oldest. The bad line,
      // camera 9's read and the day-old DD444 are all left out.
      File.WriteAllText(file, Read(1, "AA111", now.AddMinutes(-3)) + Read(2, "BB222", now.AddMinutes(-1)) + "not a read\n" + Read(9, "NOCAMERA", now)
        + Read(1, "CC333", now.AddMinutes(-2)) + Read(1, "DD444", now.AddDays(-1)) + Read(1, "EE555", now.AddMinutes(-4)));
      try
      {
        using (var farm = new Farm(file))
        {
          var reads = new Plates(farm.Container.PlateRepository, 3).PlatesOnDate(now.Date);
          Assert.Equal(new[] { "BB222", "CC333", "AA111" }, reads.Select(r => r.PlateNumber));
          // Device 2 shows up as the Parking camera, so device numbers in the file are not camera
          // ids.
          Assert.Equal(Farm.Parking, reads[0].CameraId);
          Assert.Equal(2, reads[0].DeviceId);
          Assert.Equal(1, reads[0].PlateType);
          // Farm.Dispose does not touch the container's PlateRecognizer, so it is disposed here
          // before the file is deleted.
          farm.Container.PlateRecognizer.Dispose();
        }
      }
      finally
      {
        File.Delete(file);
      }
    }

    [Fact]
    public void ANewReadIsPushedToSubscribersWhoMayViewThePlateLog()
    {
      using (var byRule = _farm.Subscribed(Farm.Chief, "chief-pw", "Rule", "LPR"))
      using (var byCamera = _farm.Subscribed(Farm.Chief, "chief-pw", "Camera", Farm.Entrance))
      using (var otherCamera = _farm.Subscribed(Farm.Chief, "chief-pw", "Camera", Farm.Parking))
      using (var withoutRight = _farm.Subscribed(Farm.Guard, "guard-pw", "Rule", "LPR"))
      {
        // Appending a camera-1 line to the shared reads file is enough for the read to reach the
        // matching subscribers.
        File.AppendAllText(SharedFarm.ReadsFile, Read(1, "PUSH777", DateTimeOffset.Now));

        Assert.Contains("\"PlateNumber\":\"PUSH777\"", byRule.Read());
        Assert.Contains("\"CameraId\":\"" + Farm.Entrance + "\"", byCamera.Read());
        // A null only means nothing arrived within 1.5 or 0.5 seconds. The first client watches
        // Parking, not Entrance; Guard lacks view-license-plate-log.
        Assert.Null(otherCamera.Read(1500));
        Assert.Null(withoutRight.Read(500));
        Assert.Contains(_farm.Container.PlateRepository.FindAllOn(DateTime.Today), read => read.Plate.PlateNumber == "PUSH777");
      }
    }

    [Fact]
    public void RegionsAndThePlateDatabaseAnswerOverHttp()
    {
      var plate = Guid.NewGuid();
      using (var client = _farm.Client())
      {
        Assert.Equal("[{\"Id\":1,\"Name\":\"DK\"},{\"Id\":2,\"Name\":\"DE\"}]", client.GetStringAsync("/plates/regions").Result);

        // The path is id, number, description and type. A second PUT with the same id replaces
        // description and type, so Staff car is gone.
        Assert.Equal(HttpStatusCode.OK, Put(client, "/plates/" + plate + "/AB12345/Staff%20car/1").StatusCode);
        Put(client, "/plates/" + plate + "/AB12345/Manager/2");
        var plates = client.GetStringAsync("/plates/").Result;
        Assert.Contains("\"Description\":\"Manager\"", plates);
        Assert.Contains("\"PlateType\":2", plates);
        Assert.DoesNotContain("Staff car", plates);

        Assert.Equal(HttpStatusCode.OK, client.DeleteAsync("/plates/" + plate).Result.StatusCode);
        Assert.DoesNotContain(plate.ToString(), client.GetStringAsync("/plates/").Result);
      }
    }

    [Fact]
    public void PlateListsHoldPlatesForATimeSpan()
    {
      var plate = Guid.NewGuid();
      using (var client = _farm.Client())
      {
        Put(client, "/plates/" + plate + "/ZZ999/Van/1");
        // Creating a list answers with its new id as plain text, which later calls use in paths
        // and in the expected JSON; PUT list/id/name renames it.
        var blocked = Put(client, "/plates/list/Blocked").Content.ReadAsStringAsync().Result;
        var visitors = Put(client, "/plates/list/Visitors").Content.ReadAsStringAsync().Result;
        Put(client, "/plates/list/" + blocked + "/Banned");
        Assert.Contains("{\"Id\":" + blocked + ",\"Name\":\"Banned\"}", client.GetStringAsync("/plates/list").Result);

        Put(client, string.Format("/plates/list/{0}/{1}/100/200", plate, visitors));
        Assert.Equal("[{\"EndTime\":200,\"Id\":" + visitors + ",\"Name\":\"Visitors\",\"StartTime\":100}]", client.GetStringAsync("/plates/list/" + plate).Result);

        // Asks whether the plate with number ZZ999 and type 1 is on any of the comma-separated
        // lists at a time. Visitors holds it from 100 to 200, so 150 gives true; Blocked alone,
        // time 201 or type 2 give false.
        Func<string, string, string> inLists = (lists, time) => client.GetStringAsync(string.Format("/plates/list/ZZ999/1/{0}/{1}", lists, time)).Result;
        Assert.Equal("true", inLists(blocked + "," + visitors, "150"));
        Assert.Equal("false", inLists(blocked, "150"));
        Assert.Equal("false", inLists(visitors, "201"));
        Assert.Equal("false", client.GetStringAsync(string.Format("/plates/list/ZZ999/2/{0}/150", visitors)).Result);

        Assert.Equal(HttpStatusCode.OK, client.DeleteAsync(string.Format("/plates/list/{0}/{1}", plate, visitors)).Result.StatusCode);
        Assert.Equal("false", inLists(visitors, "150"));
        Assert.Equal(HttpStatusCode.OK, client.DeleteAsync("/plates/list/" + blocked).Result.StatusCode);
        Assert.DoesNotContain("Banned", client.GetStringAsync("/plates/list").Result);
      }
    }

    [Fact]
    public void RootHidesThePlatesWithoutPlateRecognition()
    {
      var data = new FarmData { LprVersion = "0.0.0.0" };
      var root = new Root("/alarms", "/cameras", "/carousels", "/views", "/dios", "/rules", "/plates", "/thinClients", 1, new FarmLicense(), new FarmStatusProvider(data), 2, new FarmServers(data.Servers));
      Assert.Equal(string.Empty, root.GetServerInformation().PlatesLink);
    }
  }
}

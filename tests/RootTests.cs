/*
 * Checks the root endpoint of a shared running farm over HTTP: the server-information JSON, the
 * feature probe at /isSupported/{name}, and that the events port accepts TCP connections. The test
 * class gets its farm from the "farm" collection fixture, so it shares one started server with the
 * other tests in that collection.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Calrotor.MobileBridge.WebService.Tests
{
  [Collection("farm")]
  public class RootTests
  {
    private readonly Farm _farm;

    public RootTests(SharedFarm shared)
    {
      _farm = shared.Farm;
    }

    [Fact]
    public void ServerInformationAndFeaturesAnswerOverHttp()
    {
      var farm = _farm;
      using (var client = farm.Client())
      {
        var info = client.GetStringAsync("/").Result;
        Assert.Contains("\"ApiVersion\":9", info);
        // The events listener is expected on the HTTP port plus one, e.g. 8080 gives 8081.
        Assert.Contains("\"EventsPort\":" + (farm.Port + 1), info);
        Assert.Contains("\"FarmId\":4711", info);
        Assert.Contains("\"VendorType\":\"Calrotor\"", info);
        Assert.Contains("\"Licensed\":false", info);
        Assert.Contains("\"StatusCode\":200", info);
        // JSON serialization escapes forward slashes, so "/cameras" appears as "\/cameras".
        Assert.Contains("\"CamerasLink\":\"\\/cameras\"", info);
        Assert.Contains("\"PlatesLink\":\"\\/plates\"", info);
        // The feature probe returns a bare true or false body, not JSON.
        Assert.Equal("true", client.GetStringAsync("/isSupported/rtsp").Result);
        Assert.Equal("false", client.GetStringAsync("/isSupported/nothing").Result);
        using (var events = new TcpClient("localhost", farm.Port + 1))
          Assert.True(events.Connected);
      }
      // A plain HttpClient lacks whatever farm.Client() configures. GetStringAsync throws on a
      // non-success HTTP status, so the 401 is reported inside a successful response body.
      using (var withoutAgent = new System.Net.Http.HttpClient { BaseAddress = farm.BaseUri })
        Assert.Contains("\"StatusCode\":401", withoutAgent.GetStringAsync("/").Result);
    }
  }
}

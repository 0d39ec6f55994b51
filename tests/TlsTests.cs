/*
 * Checks the TLS variant of the shared farm: its base URI is HTTPS, authorization works over
 * encrypted events, and the events port refuses a TLS 1.0-only handshake. A second test shows that
 * building an HTTPS service without a certificate fails at Create().
 */
using Xunit;

namespace Calrotor.MobileBridge.WebService.Tests
{
  [Collection("farm")]
  public class TlsTests
  {
    private readonly Farm _farm;

    public TlsTests(SharedFarm shared)
    {
      _farm = shared.Tls;
    }

    [Fact]
    public void WithACertificateTheFarmServesHttpsAndTlsEvents()
    {
      Assert.Equal("https", _farm.BaseUri.Scheme);
      using (var client = _farm.Client())
        Assert.Contains("\"ApiVersion\":9", client.GetStringAsync("/").Result);
      using (var events = _farm.ConnectEvents())
        Assert.Contains("\"ResponseCode\":200", events.Authorize(Farm.Chief, "chief-pw"));
      using (var legacy = new System.Net.Sockets.TcpClient("localhost", _farm.Port + 1))
      using (var ssl = new System.Net.Security.SslStream(legacy.GetStream(), false, (sender, certificate, chain, errors) => true))
        Assert.ThrowsAny<System.Exception>(() => ssl.AuthenticateAsClient("localhost", null, System.Security.Authentication.SslProtocols.Tls, false));
    }

    [Fact]
    public void HttpsWithoutACertificateDoesNotStart()
    {
      // An https URI with both null arguments makes Create() throw, not the constructor.
      var factory = new ServiceActivatorFactory(new System.Uri("https://localhost:" + _farm.Port + "/"), _farm.Container, new ISubscriptionHandler[0], null, null, new CalrotorAdapter.VideoProxy(1));
      Assert.Equal("SSL enabled but no certificate configured", Assert.Throws<System.InvalidOperationException>(() => factory.Create()).Message);
    }
  }
}

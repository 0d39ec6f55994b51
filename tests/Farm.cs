using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Calrotor.MobileBridge.CalrotorAdapter;
using Calrotor.MobileBridge.ServerAdapter;
using Calrotor.MobileBridge.Stubs;
using Calrotor.MobileBridge.WebService.Authorization;
using Xunit;

namespace Calrotor.MobileBridge.WebService.Tests
{
  /// <summary>
  /// The program as its start joins it, on a free loopback port, over the farm's stand-in and its data file.
  /// </summary>
  public sealed class Farm : IDisposable
  {
    public const string Chief = "chief.admin";
    public const string Guard = "night.guard";
    public const string NoRights = "no.rights";
    public const string Entrance = "6f1c2a9e-0d3b-4a57-9b8e-1c2d3e4f5a61";
    public const string Parking = "8a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c52";

    private IServiceActivator _activator;
    private EventServer.EventServer _eventServer;
    private EventServer.EventServer _licensedEventServer;

    static Farm()
    {
      ThreadPool.SetMinThreads(64, 64);
    }

    /// <param name="certThumbprint">a certificate of the LocalMachine My store: the farm then serves https and TLS</param>
    public Farm(string readsFile = null, string certThumbprint = null)
    {
      CertThumbprint = certThumbprint;
      Container = new ServerDependencyContainer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farm.xml"), readsFile);
      Port = FreePort();
      LicensedEventsPort = FreePort();
      BaseUri = new Uri(string.Format("{0}://localhost:{1}/", certThumbprint == null ? "http" : "https", Port));
      Factory = new ServiceActivatorFactory(BaseUri, Container, new ISubscriptionHandler[] { Push }, certThumbprint, "192.0.2.10", new VideoProxy(Port + 2)) { MaximumNumberOfResults = 3 };
    }

    public ServerDependencyContainer Container { get; private set; }
    public ServiceActivatorFactory Factory { get; private set; }
    public PushNotificationService Push = new PushNotificationService("push");
    public int Port { get; private set; }
    public string CertThumbprint { get; private set; }

    /// <summary>A second event server, whose manager is behind a licence that grants.</summary>
    public int LicensedEventsPort { get; private set; }
    public Uri BaseUri { get; private set; }

    /// <summary>A manager over the program's container, but behind a licence that grants.</summary>
    public AuthorizationManager LicensedManager()
    {
      var c = Container;
      return new AuthorizationManager(new UnrestricedLicense(), c.Farm, c.FarmClaimResolver, c.CameraRepository, c.CameraClaimResolver,
        c.DioRepository, c.DioClaimResolver, c.RuleRepository, c.RuleClaimResolver, c.AlarmClaimResolver, c.SessionContextModifier);
    }

    public Farm StartWeb()
    {
      _activator = Factory.Create();
      _activator.Start();
      return this;
    }

    /// <summary>The event server as the start builds it, on base port + 1 with the program's own manager.</summary>
    public Farm StartEvents()
    {
      _eventServer = StartEvents(Port + 1, Factory.CreateAuthorizationManager());
      _licensedEventServer = StartEvents(LicensedEventsPort, LicensedManager());
      return this;
    }

    private EventServer.EventServer StartEvents(int port, AuthorizationManager manager)
    {
      var server = new EventServer.EventServer(port, Factory.Authenticator, manager, Container, Factory.SSL, CertThumbprint);
      server.Start();
      return server;
    }

    public HttpClient Client()
    {
      // the test certificate is self-signed
      var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true };
      var client = new HttpClient(handler) { BaseAddress = BaseUri, Timeout = TimeSpan.FromSeconds(30) };
      client.DefaultRequestHeaders.UserAgent.ParseAdd("TestAgent");
      return client;
    }

    public EventClient ConnectEvents(bool licensed = false)
    {
      return new EventClient(licensed ? LicensedEventsPort : Port + 1, Factory.SSL);
    }

    /// <summary>A client of the licensed event server, authorized and subscribed.</summary>
    public EventClient Subscribed(string user, string password, string type, string ids)
    {
      var client = ConnectEvents(true);
      Assert.Contains("\"ResponseCode\":200", client.Authorize(user, password));
      Assert.Contains("\"ResponseCode\":200", client.Send("{\"Command\":\"Subscribe\",\"Type\":\"" + type + "\",\"IDs\":\"" + ids + "\"}"));
      return client;
    }

    public void Dispose()
    {
      if (_eventServer != null) _eventServer.Stop();
      if (_licensedEventServer != null) _licensedEventServer.Stop();
      if (_activator != null) _activator.Stop();
      AuthorizationManager.ClearUser();
    }

    private static int FreePort()
    {
      while (true)
      {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();
        if (port < 65000) return port;
      }
    }
  }

  /// <summary>
  /// One farm, web and event servers started, for every test: Mono's System.Web, once it has served
  /// (HttpUtility), hides the program's appSettings, which each EventServer reads when it is built.
  /// </summary>
  [CollectionDefinition("farm")]
  public class FarmCollection : ICollectionFixture<SharedFarm>
  {
  }

  public sealed class SharedFarm : IDisposable
  {
    public static readonly string ReadsFile = Path.Combine(Path.GetTempPath(), "plate-reads-" + Guid.NewGuid().ToString("N") + ".txt");

    public readonly Farm Farm = new Farm(ReadsFile).StartWeb().StartEvents();
    public readonly Farm Tls = new Farm(null, ImportTestCertificate()).StartWeb().StartEvents();

    /// <summary>Puts the test certificate (localhost.pfx, a self-signed one) and its key into Mono's LocalMachine My store.</summary>
    private static string ImportTestCertificate()
    {
      var pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx");
      var certificate = new X509Certificate2(pfx, "test");
      var cer = Path.ChangeExtension(Path.GetTempFileName(), ".cer");
      File.WriteAllBytes(cer, certificate.RawData);
      Certmgr("-importKey -c -m -p test My \"" + pfx + "\"");
      Certmgr("-add -c -m My \"" + cer + "\"");
      File.Delete(cer);
      return certificate.Thumbprint;
    }

    private static void Certmgr(string arguments)
    {
      using (var process = Process.Start(new ProcessStartInfo("certmgr", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
      {
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
      }
    }

    public void Dispose()
    {
      Farm.Dispose();
      Tls.Dispose();
      File.Delete(ReadsFile);
    }
  }

  /// <summary>A client of the event server: sends one JSON object, reads JSON objects back.</summary>
  public sealed class EventClient : IDisposable
  {
    private readonly TcpClient _tcp;
    private Stream _stream;

    public EventClient(int port, bool tls)
    {
      _tcp = new TcpClient("localhost", port);
      _stream = _tcp.GetStream();
      if (tls)
      {
        var ssl = new SslStream(_stream, false, (sender, certificate, chain, errors) => true);
        ssl.AuthenticateAsClient("localhost");
        _stream = ssl;
      }
      _stream.ReadTimeout = 20000;
    }

    public string Send(string json)
    {
      var bytes = Encoding.UTF8.GetBytes(json);
      _stream.Write(bytes, 0, bytes.Length);
      return Read();
    }

    public string Authorize(string user, string password)
    {
      return Send("{\"Basic\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)) + "\"}");
    }

    /// <returns>the next JSON object the server sends; null when it closes the connection or sends nothing in time</returns>
    public string Read(int timeoutMs = 20000)
    {
      _stream.ReadTimeout = timeoutMs;
      var text = new StringBuilder();
      var depth = 0;
      try
      {
        while (true)
        {
          var b = _stream.ReadByte();
          if (b < 0) return null;
          text.Append((char) b);
          if (b == '{') depth++;
          if (b == '}' && --depth == 0) return text.ToString();
        }
      }
      catch (IOException)
      {
        return null;
      }
    }

    public void Dispose()
    {
      _tcp.Close();
    }
  }
}

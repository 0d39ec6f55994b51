/*
 * Runs a TCP server that accepts clients and pushes alarm and license plate events to each client
 * with a user whose rights allow it. For each client, an event handler switches the thread's
 * authorization context to that user, checks rights, forwards the event and clears the context. A
 * one-shot timer is re-armed on start and on each connection. When enabled, it restarts the
 * listener after the configured number of idle minutes. Start and Stop share one lock; the client
 * list has its own.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Configuration;
using Lpr.Core.Model;
using Calrotor.BaseLibCS;
using Calrotor.MobileBridge.ServerAdapter;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.DTO;

namespace Calrotor.MobileBridge.WebService.EventServer
{
  /// <summary>
  /// One JSON serializer per message type, created once and shared by all clients.
  /// </summary>
  public class Serializers
  {
    public static DataContractJsonSerializer AuthReqSerializer = new DataContractJsonSerializer(typeof (AuthReq));

    public static DataContractJsonSerializer ResponseSerializer = new DataContractJsonSerializer(typeof (Response));

    public static DataContractJsonSerializer RequestSerializer = new DataContractJsonSerializer(typeof (Request));

    public static DataContractJsonSerializer AlarmSerializer = new DataContractJsonSerializer(typeof (AlarmDTO));

    public static DataContractJsonSerializer PlateSerializer = new DataContractJsonSerializer(typeof (PlateLogDTO));
  }

  public class EventServer : IDisposable
  {
    private readonly bool RESTART_TCP_LISTENER_IF_IDLE = Boolean.Parse(ConfigurationManager.AppSettings["RESTART_TCP_LISTENER_IF_IDLE"]);
    /// <summary>
    /// Configured minutes become milliseconds: 5 gives 5 * 60 * 1000 = 300000. A missing or
    /// malformed setting makes construction throw.
    /// </summary>
    private readonly uint RESTART_LISTENER_TIMEOUT_MS = uint.Parse(ConfigurationManager.AppSettings["RESTART_LISTENER_TIMEOUT_MINUTES"]) * 60 * 1000;

    #region Privates

    private bool _active;
    private bool _ssl;
    private string _certThumbprint;
    private TcpListener _listener;
    private List<ClientState> _clients;
    private Timer _restartListenerTimer;
    private readonly object _startStopLock = new object();
    private ServerDependencyContainer _container;

    #endregion

    public EventServer(int port, UserNamePasswordValidator authenticator, AuthorizationManager authorizationManager, IDependencyContainer dependencyContainer, bool ssl, string certThumbprint)
    {
      Authenticator = authenticator;
      AuthorizationManager = authorizationManager;
      _active = false;
      _ssl = ssl;
      _certThumbprint = certThumbprint;

      _listener = new TcpListener(IPAddress.Any, port);
      _clients = new List<ClientState>();

      // One-shot because the period is Infinite. It already counts down before Start, and firing
      // then does nothing because the server is not active.
      _restartListenerTimer = new Timer(RestartListener, null, RESTART_LISTENER_TIMEOUT_MS, Timeout.Infinite);

      // Events are wired only for a ServerDependencyContainer; with any other container nothing is
      // pushed and PlateRepository stays null.
      var container = _container = dependencyContainer as ServerDependencyContainer;
      if (container != null)
      {
        container.AlarmNotifier.AlarmAdded += AlarmNotifier_AlarmAdded;
        container.PlateNotifier.LicensePlateDetected += PlateNotifier_LicensePlateDetected;
        PlateRepository = container.PlateRepository;
      }
    }

    private void RestartListener(object o)
    {
      lock (_startStopLock)
      {
        if (RESTART_TCP_LISTENER_IF_IDLE && _active)
        {
          AILog.Log(LogLevels.MB_STATUS,
            string.Format("Restarting TCP Listener since it's been idle for {0} minutes",
              ConfigurationManager.AppSettings["RESTART_LISTENER_TIMEOUT_MINUTES"]));
          // Stop drops every connected client. Start runs on the same thread, so re-entering the
          // held lock is allowed.
          Stop();
          Thread.Sleep(500);
          Start();
          RestartTCPListenerTimer();
        }
      }
    }

    private void AlarmNotifier_AlarmAdded(object sender, AlarmEventArgs e)
    {
      lock (_clients)
      {
        foreach (var client in _clients)
        {
          if (string.IsNullOrEmpty(client.User))
            continue;

          try
          {
            // The per-thread context makes the right checks below evaluate as this client's user.
            // The finally clears it, so the next client does not inherit it.
            AuthorizationManager.UseUser(client.User);

            // Both rights are required: viewing the alarm and seeing live footage from its camera.
            if (e.Alarm.HasViewAlarmRight() && e.Alarm.Camera.HasLiveFootageRight())
              client.AlarmAdded(sender, e);
          }

          finally
          {
            AuthorizationManager.ClearUser();
          }
        }
      }
    }

    private void PlateNotifier_LicensePlateDetected(object sender, LicensePlateInstanceEventArgs e)
    {
      lock (_clients)
      {
        foreach (var client in _clients)
        {
          if (string.IsNullOrEmpty(client.User))
            continue;

          try
          {
            AuthorizationManager.UseUser(client.User);

            // Plates go only to users whose farm claim carries the view-license-plate-log right.
            if (ExtensionsHelper.HasClaim(c => c.Right == "http://schemas.ixtano.com/rights/view-license-plate-log", "http://schemas.ixtano.com/claims/farm"))
              client.LicensePlateDetected(sender, e);
          }

          finally
          {
            AuthorizationManager.ClearUser();
          }
        }
      }
    }

    public void Start()
    {
      lock (_startStopLock)
      {
        // Repeated calls while running do nothing.
        if (!_active)
        {
          _active = true;
          _listener.Start();
          BeginAcceptClient();
          RestartTCPListenerTimer();
        }
      }
    }

    public void Stop()
    {
      lock (_startStopLock)
      {
        if (_active)
        {
          _active = false;
          _listener.Stop();
          // Lock order is the start/stop lock, then the client list; the event handlers take only
          // the client list.
          lock (_clients)
          {
            foreach (var client in _clients)
              client.Close();
            _clients.Clear();
          }
        }
      }
    }

    public UserNamePasswordValidator Authenticator { get; private set; }
    public AuthorizationManager AuthorizationManager { get; private set; }
    public IPlateRepository PlateRepository { get; private set; }

    private void BeginAcceptClient()
    {
      _listener.BeginAcceptTcpClient(NewClient, null);
    }

    private void NewClient(IAsyncResult ar)
    {
      try
      {
        if (_active)
        {
          lock (_clients)
          {
            // Each connection re-arms the idle timer, so a restart needs a full timeout with no
            // new client.
            RestartTCPListenerTimer();
            _clients.Add(new ClientState(this, _listener.EndAcceptTcpClient(ar).GetStream(), _ssl, _certThumbprint));
          }
        }
      }
      catch (ObjectDisposedException)
      {
        // A stopped listener ends the pending accept this way, and returning here ends the accept
        // loop.
        return;
      }
      catch (Exception ex)
      {
        AILog.Log(ex);
      }
      // After any other failure, accepting continues while the server is active.
      if (_active)
      {
        BeginAcceptClient();
      }
    }

    public void RestartTCPListenerTimer()
    {
      _restartListenerTimer.Change(RESTART_LISTENER_TIMEOUT_MS, Timeout.Infinite);
    }

    public void RemoveClient(ClientState client)
    {
      lock (_clients)
      {
        _clients.Remove(client);
      }
      // Close runs outside the lock, so closing does not block event delivery to other clients.
      client.Close();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        Stop();
        if (_container != null)
        {
          // Unsubscribing stops the notifiers from calling into this server after disposal.
          _container.AlarmNotifier.AlarmAdded -= AlarmNotifier_AlarmAdded;
          _container.PlateNotifier.LicensePlateDetected -= PlateNotifier_LicensePlateDetected;
        }
      }
      if (disposing && _restartListenerTimer != null)
      {
        _restartListenerTimer.Dispose();
      }
    }
  }
}

// Stand-ins for outside services: a push notification service (the subscription handlers), which keeps
// its subscriptions in memory, and the video proxy.
using System;
using System.Collections.Generic;

namespace Calrotor.MobileBridge.CalrotorAdapter
{
  public class PushSubscription
  {
    public string ClientId;
    public string User;
    public string[] Events;
    public IDictionary<string, object> Data;
  }

  public class PushNotificationService : ISubscriptionHandler
  {
    private readonly string _serviceId;
    private readonly Dictionary<string, PushSubscription> _subscriptions = new Dictionary<string, PushSubscription>();

    public PushNotificationService(string serviceId)
    {
      _serviceId = serviceId;
    }

    public IDictionary<string, PushSubscription> Subscriptions
    {
      get { return _subscriptions; }
    }

    public bool CanHandle(string serviceId)
    {
      return string.Equals(serviceId, _serviceId, StringComparison.OrdinalIgnoreCase);
    }

    public string Subscribe(string clientId, string user, string[] events, IDictionary<string, object> data)
    {
      var id = Guid.NewGuid().ToString("N");
      lock (_subscriptions)
        _subscriptions[id] = new PushSubscription { ClientId = clientId, User = user, Events = events, Data = data };
      return id;
    }

    public void UpdateSubscription(string id, string user, string[] events, IDictionary<string, object> data)
    {
      lock (_subscriptions)
      {
        PushSubscription subscription;
        if (!_subscriptions.TryGetValue(id, out subscription))
          throw new SubscriptionNotFoundException(id);
        subscription.User = user;
        subscription.Events = events;
        subscription.Data = data;
      }
    }

    public bool Unsubscribe(string id)
    {
      lock (_subscriptions)
        return _subscriptions.Remove(id);
    }
  }

  /// <summary>
  /// The farm's video proxy: the stand-in relays nothing; it only tells the port it would listen on.
  /// </summary>
  public class VideoProxy : IVideoProxy
  {
    public VideoProxy(int listeningPort)
    {
      ListeningPort = listeningPort;
    }

    public int ListeningPort { get; private set; }
  }
}

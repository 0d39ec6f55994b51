// Stand-in for the farm's server: digital I/O, rules, carousels, views, status, farm servers, thin
// clients and sessions, from the data file; what they are told is kept for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Calrotor.MobileBridge.CalrotorAdapter
{
  public class FarmDio : IDigitalInput, IDigitalOutput
  {
    private readonly DioData _data;

    public FarmDio(DioData data)
    {
      _data = data;
    }

    public string Id { get { return _data.Id; } }
    public string DeviceId { get { return _data.DeviceId; } }
    public string Name { get { return _data.Name; } }
    public bool Activated { get { return _data.Activated; } }

    public void Activate()
    {
      _data.Activated = true;
    }

    public void Deactivate()
    {
      _data.Activated = false;
    }
  }

  public class FarmDioRepository : IDioRepository
  {
    private readonly List<FarmDio> _inputs;
    private readonly List<FarmDio> _outputs;

    public FarmDioRepository(IEnumerable<DioData> inputs, IEnumerable<DioData> outputs)
    {
      _inputs = inputs.Select(d => new FarmDio(d)).ToList();
      _outputs = outputs.Select(d => new FarmDio(d)).ToList();
    }

    public IEnumerable<IDigitalInput> GetAllDigitalInputs()
    {
      return _inputs;
    }

    public IEnumerable<IDigitalOutput> GetAllDigitalOutputs()
    {
      return _outputs;
    }

    public IDigitalOutput GetDigitalOutput(string id)
    {
      var output = _outputs.FirstOrDefault(o => o.Id == id);
      if (output == null)
        throw new DigitalOutputNotFoundException(string.Format("No digital output with id {0}", id));
      return output;
    }
  }

  public class FarmRule : IRule
  {
    private readonly RuleData _data;

    public FarmRule(RuleData data)
    {
      _data = data;
    }

    public string Id { get { return _data.Id; } }
    public string Name { get { return _data.Name; } }
    public bool Activated { get { return _data.Activated; } }

    public void Activate()
    {
      _data.Activated = true;
    }

    public void Deactivate()
    {
      _data.Activated = false;
    }
  }

  public class FarmRuleRepository : IRuleRepository
  {
    private readonly List<FarmRule> _rules;

    public FarmRuleRepository(IEnumerable<RuleData> rules)
    {
      _rules = rules.Select(r => new FarmRule(r)).ToList();
    }

    public IEnumerable<IRule> GetAllRules()
    {
      return _rules;
    }

    public IRule GetRule(string id)
    {
      var rule = _rules.FirstOrDefault(r => r.Id == id);
      if (rule == null)
        throw new DigitalOutputNotFoundException(string.Format("No rule with id {0}", id));
      return rule;
    }
  }

  public class FarmCarousel : ICarousel
  {
    private readonly CarouselData _data;

    public FarmCarousel(CarouselData data)
    {
      _data = data;
    }

    public string Id { get { return _data.Id; } }
    public string Name { get { return _data.Name; } }

    public IEnumerable<CarouselItem> GetItems()
    {
      return _data.Items;
    }
  }

  public class FarmView : IView
  {
    private readonly ViewItemData _data;

    public FarmView(ViewItemData data)
    {
      _data = data;
    }

    public string Name { get { return _data.Name; } }
    public string ViewData { get { return _data.ViewData; } }
    public string CameraData { get { return _data.CameraData; } }
  }

  public class ItemRepository<T> : IRepository<T, string>
  {
    private readonly List<T> _items;

    public ItemRepository(IEnumerable<T> items)
    {
      _items = items.ToList();
    }

    public IEnumerable<T> GetAllItems()
    {
      return _items;
    }
  }

  public class FarmStatusProvider : IStatusProvider
  {
    private readonly FarmData _data;

    public FarmStatusProvider(FarmData data)
    {
      _data = data;
    }

    public uint GetFarmId()
    {
      return _data.FarmId;
    }

    public string GetVendorType()
    {
      return _data.VendorType;
    }

    public DateTime GetServerLocalTime()
    {
      return DateTime.Now;
    }

    public Status GetStatus()
    {
      return new Status { Code = StatusCode.Ok, Message = "Connected" };
    }

    public string GetLprVersion()
    {
      return _data.LprVersion;
    }
  }

  public class FarmServers : IFarmRepository
  {
    private readonly List<ServerData> _servers;

    public FarmServers(List<ServerData> servers)
    {
      _servers = servers;
    }

    /// <summary>Each server with its address on the client's /24 network, or its first address.</summary>
    public ServerInfo[] GetServerList(IPAddress clientAddress)
    {
      var network = string.Join(".", clientAddress.ToString().Split('.').Take(3)) + ".";
      return _servers.Select(s => ToInfo(s, s.Addresses.FirstOrDefault(a => a.StartsWith(network)))).ToArray();
    }

    public ServerInfo[] GetServerList()
    {
      return _servers.Select(s => ToInfo(s, null)).ToArray();
    }

    private static ServerInfo ToInfo(ServerData server, string address)
    {
      return new ServerInfo { Name = server.Name, Port = server.Port, Address = address ?? server.Addresses.FirstOrDefault() };
    }
  }

  public class FarmThinClients : IThinClientUpdater
  {
    private readonly List<ThinClientData> _thinClients;
    private readonly Dictionary<string, bool> _connected = new Dictionary<string, bool>();
    private readonly Dictionary<string, int> _updates = new Dictionary<string, int>();

    public FarmThinClients(List<ThinClientData> thinClients)
    {
      _thinClients = thinClients;
    }

    public bool InVideoWall(string id)
    {
      return _thinClients.Any(t => t.Id == id && t.InVideoWall);
    }

    public void SetThinClientConnectionStatus(string id, bool connected)
    {
      lock (_connected) _connected[id] = connected;
    }

    public void NotifyThinClientUpdated(string id)
    {
      lock (_updates) _updates[id] = UpdateCount(id) + 1;
    }

    /// <returns>the last connection status the thin client reported, null when none</returns>
    public bool? IsConnected(string id)
    {
      bool connected;
      lock (_connected) return _connected.TryGetValue(id, out connected) ? connected : (bool?) null;
    }

    /// <returns>how many view changes the thin client reported</returns>
    public int UpdateCount(string id)
    {
      int count;
      lock (_updates) return _updates.TryGetValue(id, out count) ? count : 0;
    }
  }

  /// <summary>
  /// The farm's per-call session: the stand-in opens none, so there is nothing to clear.
  /// </summary>
  public class FarmSession : ISessionContextAccessor
  {
    public void ClearSession()
    {
    }
  }
}

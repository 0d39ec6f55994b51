// Stand-in for the farm's server: the shape of its data file (stubs/farm.xml), read with XmlSerializer.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Calrotor.MobileBridge.CalrotorAdapter
{
  [XmlRoot("Farm")]
  public class FarmData
  {
    public uint FarmId;
    public string VendorType;
    public string LprVersion;
    public List<CameraData> Cameras = new List<CameraData>();
    public List<DioData> Inputs = new List<DioData>();
    public List<DioData> Outputs = new List<DioData>();
    public List<RuleData> Rules = new List<RuleData>();
    public List<CarouselData> Carousels = new List<CarouselData>();
    public List<ViewItemData> Views = new List<ViewItemData>();
    public List<ServerData> Servers = new List<ServerData>();
    public List<ThinClientData> ThinClients = new List<ThinClientData>();
    public List<UserData> Users = new List<UserData>();
    public List<Lpr.Core.Model.LicensePlateTypeItem> PlateRegions = new List<Lpr.Core.Model.LicensePlateTypeItem>();

    public static FarmData Load(string path)
    {
      using (var stream = File.OpenRead(path))
      {
        return (FarmData) new XmlSerializer(typeof (FarmData)).Deserialize(stream);
      }
    }
  }

  public class CameraData
  {
    public string Id;
    public uint DeviceId;
    public string Name;
    public string Manufacturer;
    public int Width = 640;
    public int Height = 480;
    public int Port;
    public string ServerIP;
    public bool Audio;
    public string Username;
    public string Password;
    public bool Ptz;
    public List<PresetData> Presets = new List<PresetData>();
    public List<StreamInfo> Streams = new List<StreamInfo>();
    public string LiveTrackerLink;
    public string HistTrackerLink;
  }

  public class PresetData
  {
    public string Name;
    public double X;
    public double Y;
    public double Z;
  }

  public class DioData
  {
    public string Id;
    public string DeviceId;
    public string Name;
    public bool Activated;
  }

  public class RuleData
  {
    public string Id;
    public string Name;
    public bool Activated;
  }

  public class CarouselData
  {
    public string Id;
    public string Name;
    public List<CarouselItem> Items = new List<CarouselItem>();
  }

  public class ViewItemData
  {
    public string Name;
    public string ViewData;
    public string CameraData;
  }

  public class ServerData
  {
    public string Name;
    public int Port;
    /// <summary>The server's addresses, one per network it is on.</summary>
    public List<string> Addresses = new List<string>();
  }

  public class ThinClientData
  {
    public string Id;
    public bool InVideoWall;
  }

  public class UserData
  {
    public string Name;
    public string Password;
    public List<RightData> Rights = new List<RightData>();
  }

  /// <summary>
  /// Rights (comma-separated names) on one item of a kind (camera, alarm, dio, rule, farm); Item * is every item.
  /// </summary>
  public class RightData
  {
    [XmlAttribute] public string On;
    [XmlAttribute] public string Item = "*";
    [XmlAttribute] public string Names;
  }
}

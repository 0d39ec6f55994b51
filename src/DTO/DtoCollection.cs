/*
 * Defines the data shapes the web service exchanges: alarms, cameras, DIO entries, rules, plates,
 * plate lists and logs, subscriptions and views. Most are plain field bags. CameraDTO and
 * ExtendedCameraDTO are filled from an ICamera, building resource links through extension methods
 * on the camera Id, and the extended form adds the caller's PTZ and historic-footage rights.
 * SubscriptionDTO carries free-form data in a JsonDictionary, whose custom serialization writes
 * each entry as its own named value and reads them back into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.Runtime.Serialization;
using Lpr.Core.Model;
using Calrotor.BaseLibCS;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.Resources;
using System.ServiceModel.Web;

namespace Calrotor.MobileBridge.WebService.DTO
{
  public class AlarmDTO
  {
    public string Id;
    public string Name;
    public string Timestamp;
    public string CameraId;
    public bool Viewed;
    public string Link;
    public string ThumbnailLink;
    public string CommentLink;
    public string AcknowledgementLink;
    public string ViewLink;
    public bool CanChange;
  }

  public class CameraDTO
  {
    public CameraDTO()
    {
    }

    /// <summary>
    /// Copies identity, connection and credential fields from the camera and derives each link from
    /// its Id or from camera extension methods. The two location links are set only when the camera
    /// reports PTZ support.
    /// </summary>
    public CameraDTO(ICamera camera)
    {
      Id = camera.Id;
      DeviceId = camera.DeviceId;
      Name = camera.Name;
      Link = camera.Id.Camera();
      ThumbnailLink = camera.Id.CameraThumbnail();
      LiveFootageLink = camera.Id.CameraLiveFootage();
      HistTrackerLink = camera.GetHistTrackerLink();
      LiveTrackerLink = camera.GetLiveTrackerLink();
      HistFootageLink = camera.Id.CameraHistoricFootage();
      Streams = camera.Streams;
      Manufacturer = camera.Manufacturer;
      ResolutionWidth = camera.ResolutionWidth;
      Port = camera.Port;
      ServerIP = camera.ServerIP;
      AudioSupported = camera.AudioSupported;
      Username = camera.Username;
      Password = camera.Password;

      // Returning early leaves LocationLink and LocationPresetsLink null for a camera without PTZ.
      if (!camera.PtzSupported) return;

      LocationLink = camera.Id.CameraLocation();
      LocationPresetsLink = camera.Id.CameraLocationPresets();
    }

    public string Id;
    public uint DeviceId;
    public string Name;
    public string Link;
    public string ThumbnailLink;
    public string LiveFootageLink;
    public string HistFootageLink;
    public string LiveTrackerLink;
    public string HistTrackerLink;
    public string LocationLink;
    public string LocationPresetsLink;
    public StreamInfo[] Streams;
    public string Manufacturer;
    public int ResolutionWidth;
    public int Port;
    public string ServerIP;
    public bool AudioSupported;
    public string Username;
    public string Password;
  }

  public class DioDTO
  {
    public string Id;
    public string DeviceId;
    public string Name;
    public string Link;
    public bool Activated;
    public string Direction;
    public bool CanChange;
  }

  public class ExtendedCameraDTO : CameraDTO 
  {
    public bool PerformPTZRight;
    public bool UsePTZPresetsRight;
    public bool HistoricFootageRight;

    public ExtendedCameraDTO()
    {
    }

    /// <summary>
    /// The base constructor runs first and fills every camera field. The three flags then record
    /// the results of rights checks made through extension methods on the same camera.
    /// </summary>
    public ExtendedCameraDTO(ICamera camera) : base(camera)
    {
      PerformPTZRight = camera.HasPerformPTZRight();
      UsePTZPresetsRight = camera.HasUsePTZPresetsRight();
      HistoricFootageRight = camera.HasHistoricFootageRight();
    }
  }

  public class PlateDTO
  {
    public Guid Id;
    public string PlateNumber;
    public int PlateType;
    public string Description;
    public int ForeColor;
    public int BackColor;
  }

  public class PlateListDTO
  {
    public int Id;
    public string Name;
  }

  public class PlateLogDTO
  {
    public string CameraId;
    public int DeviceId;
    public int Confidence;
    public string TimestampEnd;
    public string TimestampStart;
    public int BackColor;
    public int ForeColor;
    public string PlateNumber;
    public int PlateType;
    public string Region;
  }

  public class PlateRegionDTO
  {
    public int Id;
    public string Name;
  }

  public class PlateToPlateListDTO
  {
    public int Id;
    public string Name;
    public long StartTime;
    public long EndTime;
  }

  public class RuleDTO
  {
    public string Id;
    public string Name;
    public string Link;
    public bool Activated;
    public bool CanChange;
  }

  [Serializable]
  public class SubscriptionDTO
  {
    public string ClientId;
    public string[] Events;
    public string ServiceId;

    public JsonDictionary Data;

    /// <summary>
    /// Never returns null: with no Data it hands back a fresh empty dictionary on each call, which
    /// is not stored in Data.
    /// </summary>
    public IDictionary<string, object> DataEntries
    {
      get { return Data == null ? new Dictionary<string, object>() : Data.Entries; }
    }
  }

  [Serializable]
  public class JsonDictionary : ISerializable
  {
    /// <summary>
    /// The field is readonly, so Entries always exposes this same instance.
    /// </summary>
    private readonly Dictionary<string, object> _entries;

    public JsonDictionary()
    {
      _entries = new Dictionary<string, object>();
    }

    public IDictionary<string, object> Entries
    {
      get { return _entries; }
    }

    /// <summary>
    /// This is the deserialization constructor. Each name and value pair in the SerializationInfo
    /// becomes one entry, and Dictionary.Add throws if a name repeats.
    /// </summary>
    protected JsonDictionary(SerializationInfo info, StreamingContext context)
    {
      _entries = new Dictionary<string, object>();

      var entryEnumerator = info.GetEnumerator();
      while (entryEnumerator.MoveNext())
      {
        var entry = entryEnumerator.Current;
        _entries.Add(entry.Name, entry.Value);
      }
    }

    /// <summary>
    /// Writes each entry as a separate value named by its key. AddValue throws on a repeated name,
    /// which cannot occur here because dictionary keys are already unique.
    /// </summary>
    public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      foreach(KeyValuePair<string, object> entry in _entries)
      {
        info.AddValue(entry.Key, entry.Value);
      }
    }
  }

  public class ViewDTO
  {
    public ViewDTO() { }

    public String Name { get; set; }

    public String ViewData { get; set; }

    public String CameraData { get; set; }
  }
}

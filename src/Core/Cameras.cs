/*
 * Contracts for cameras. A camera has fixed identity and connection details, and it gives still
 * frames and video streams, either live or from a past time. PTZ moves are tagged with a user
 * name. A repository lists cameras or finds one by id. Frame getters that take no time report the
 * frame's time through an out parameter, and failed lookups throw exceptions derived from
 * NotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SecurityLib;

namespace Calrotor.MobileBridge
{
  /// <summary>
  /// A camera of the farm. As a security object it tells which camera rights a user holds on it.
  /// </summary>
  public interface ICamera : ISecurityObject
  {
    string Id { get; }
    uint DeviceId { get; }
    string Name { get; }
    string Manufacturer { get; }
    int ResolutionWidth { get; }
    int Port { get; }
    string ServerIP { get; }
    bool AudioSupported { get; }
    bool PtzSupported { get; }
    string Username { get; }
    string Password { get; }
    StreamInfo[] Streams { get; }
    IEnumerable<LocationPreset> LocationPresets { get; }

    string GetHistTrackerLink();
    string GetLiveTrackerLink();
    Image GetThumbnail(out DateTimeOffset timestamp);
    Image GetLiveImage(out DateTimeOffset timestamp, bool waitForFrame);
    Image GetHistoricImage(DateTimeOffset timestamp);
    Stream GetLiveVideo(TranscodingSettings settings);
    Stream GetHistoricVideo(TranscodingSettings settings, DateTimeOffset startTime);
    /// <summary>
    /// PtzBy takes a delta and PtzTo takes a location; both carry the acting user's name.
    /// </summary>
    void PtzBy(Vector3D delta, string user);
    void PtzTo(Vector3D location, string user);
  }

  public interface ICameraRepository
  {
    IEnumerable<ICamera> GetAllCameras();

    /// <exception cref="CameraNotFoundException">no camera has that id</exception>
    ICamera GetById(string id);
  }

  public class TranscodingSettings
  {
    /// <summary>
    /// This is the System.Drawing Size, and its default value is 0 by 0.
    /// </summary>
    public Size PreferredDimensions { get; set; }
    public bool StreamAudio { get; set; }
  }

  public class StreamInfo
  {
    public string Name;
    public string Url;
  }

  public class Vector3D
  {
    public double X;
    public double Y;
    public double Z;
  }

  public class LocationPreset
  {
    public string Name { get; set; }
    public Vector3D Location { get; set; }
  }

  public class NotFoundException : Exception
  {
    public NotFoundException(string message) : base(message) { }
  }

  public class CameraNotFoundException : NotFoundException
  {
    /// <summary>
    /// For id "12" the message is "No camera with id 12".
    /// </summary>
    public CameraNotFoundException(string id) : base(string.Format("No camera with id {0}", id)) { }
  }
}

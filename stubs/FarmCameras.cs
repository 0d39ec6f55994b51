// Stand-in for the farm's server: its cameras. Frames are drawn with System.Drawing at the camera's
// size, with its name and the frame's time; video is a plain stand-in stream.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Calrotor.MobileBridge.WebService;

namespace Calrotor.MobileBridge.CalrotorAdapter
{
  public class FarmCamera : ICamera
  {
    private readonly CameraData _data;
    private readonly Func<string, IEnumerable<string>> _rights;
    private Vector3D _position = new Vector3D();

    /// <param name="rights">the names of the rights a user holds on this camera</param>
    public FarmCamera(CameraData data, Func<string, IEnumerable<string>> rights)
    {
      _data = data;
      _rights = rights;
    }

    public string Id { get { return _data.Id; } }
    public uint DeviceId { get { return _data.DeviceId; } }
    public string Name { get { return _data.Name; } }
    public string Manufacturer { get { return _data.Manufacturer; } }
    public int ResolutionWidth { get { return _data.Width; } }
    public int Port { get { return _data.Port; } }
    public string ServerIP { get { return _data.ServerIP; } }
    public bool AudioSupported { get { return _data.Audio; } }
    public bool PtzSupported { get { return _data.Ptz; } }
    public string Username { get { return _data.Username; } }
    public string Password { get { return _data.Password; } }
    public StreamInfo[] Streams { get { return _data.Streams.ToArray(); } }

    public IEnumerable<LocationPreset> LocationPresets
    {
      get
      {
        return _data.Presets.Select(p => new LocationPreset { Name = p.Name, Location = new Vector3D { X = p.X, Y = p.Y, Z = p.Z } });
      }
    }

    /// <summary>Where PTZ has moved the camera, and who moved it last.</summary>
    public Vector3D Position { get { return _position; } }
    public string LastPtzUser { get; private set; }

    public IEnumerable<string> GetRights(string user)
    {
      return _rights(user);
    }

    public string GetHistTrackerLink()
    {
      return _data.HistTrackerLink;
    }

    public string GetLiveTrackerLink()
    {
      return _data.LiveTrackerLink;
    }

    public Image GetThumbnail(out DateTimeOffset timestamp)
    {
      timestamp = DateTimeOffset.Now;
      return DrawFrame(timestamp);
    }

    public Image GetLiveImage(out DateTimeOffset timestamp, bool waitForFrame)
    {
      timestamp = DateTimeOffset.Now;
      return DrawFrame(timestamp);
    }

    public Image GetHistoricImage(DateTimeOffset timestamp)
    {
      return DrawFrame(timestamp);
    }

    public Stream GetLiveVideo(TranscodingSettings settings)
    {
      return VideoStream(settings, DateTimeOffset.Now);
    }

    public Stream GetHistoricVideo(TranscodingSettings settings, DateTimeOffset startTime)
    {
      return VideoStream(settings, startTime);
    }

    public void PtzBy(Vector3D delta, string user)
    {
      PtzTo(new Vector3D { X = _position.X + delta.X, Y = _position.Y + delta.Y, Z = _position.Z + delta.Z }, user);
    }

    public void PtzTo(Vector3D location, string user)
    {
      _position = location;
      LastPtzUser = user;
    }

    public Image DrawFrame(DateTimeOffset timestamp)
    {
      var frame = new Bitmap(_data.Width, _data.Height);
      using (var graphics = Graphics.FromImage(frame))
      using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, _data.Height / 20)))
      {
        graphics.Clear(Color.DarkSlateGray);
        graphics.DrawString(string.Format("{0}\n{1:yyyy-MM-dd HH:mm:ss.fff zzz}", Name, timestamp), font, Brushes.White, 10, 10);
      }
      return frame;
    }

    // The stand-in for a transcoded MPEG transport stream: one line that tells what it would carry.
    private Stream VideoStream(TranscodingSettings settings, DateTimeOffset startTime)
    {
      var size = new Size(_data.Width, _data.Height).ScaleToFit(settings.PreferredDimensions);
      var text = string.Format("stand-in video of {0} from {1}, {2}x{3}, audio {4}\n",
        Name, startTime.ToRFC3339(), size.Width, size.Height, settings.StreamAudio ? "on" : "off");
      return new MemoryStream(Encoding.UTF8.GetBytes(text));
    }
  }

  public class FarmCameraRepository : ICameraRepository
  {
    private readonly List<FarmCamera> _cameras;

    public FarmCameraRepository(IEnumerable<FarmCamera> cameras)
    {
      _cameras = cameras.ToList();
    }

    public IEnumerable<ICamera> GetAllCameras()
    {
      return _cameras;
    }

    public ICamera GetById(string id)
    {
      var camera = _cameras.FirstOrDefault(c => c.Id == id);
      if (camera == null)
        throw new CameraNotFoundException(id);
      return camera;
    }

    public void Add(FarmCamera camera)
    {
      _cameras.Add(camera);
    }

    public FarmCamera GetByDeviceId(uint deviceId)
    {
      var camera = _cameras.FirstOrDefault(c => c.DeviceId == deviceId);
      if (camera == null)
        throw new CameraNotFoundException(deviceId.ToString());
      return camera;
    }
  }
}

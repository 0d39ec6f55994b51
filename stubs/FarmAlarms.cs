// Stand-in for the farm's server: its alarm store. Alarms are raised by the trigger call, kept in
// memory for the life of the process and announced through the AlarmNotifier.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Calrotor.MobileBridge.ServerAdapter;

namespace Calrotor.MobileBridge.CalrotorAdapter
{
  public class FarmAlarm : IAlarm
  {
    private readonly Image _thumbnail;
    private bool _viewed;
    private string _comment;
    private AlarmAcknowledgement _acknowledgement;

    public FarmAlarm(string id, string name, FarmCamera camera, int policyId, DateTimeOffset timestamp)
    {
      Id = id;
      Name = name;
      Camera = camera;
      PolicyId = policyId;
      Timestamp = timestamp;
      LastModified = timestamp;
      _thumbnail = camera.DrawFrame(timestamp);
    }

    public string Id { get; private set; }
    public string Name { get; private set; }
    public ICamera Camera { get; private set; }
    public int PolicyId { get; private set; }
    public DateTimeOffset Timestamp { get; private set; }
    public DateTimeOffset LastModified { get; private set; }
    public string LastAcknowledger { get; private set; }

    public bool Viewed
    {
      get { return _viewed; }
      set { _viewed = value; Touch(); }
    }

    public string Comment
    {
      get { return _comment; }
      set { _comment = value; Touch(); }
    }

    public string Acknowledger
    {
      set { LastAcknowledger = value; }
    }

    public bool Acknowledged
    {
      get { return _acknowledgement != null; }
    }

    public IAlarmAcknowledgement Acknowledgement
    {
      get { return _acknowledgement; }
    }

    public Image Thumbnail
    {
      get { return new Bitmap(_thumbnail); }
    }

    public void Acknowledge(AlarmAcknowledgement acknowledgement)
    {
      _acknowledgement = acknowledgement;
      Touch();
    }

    public bool ModifiedSince(DateTimeOffset timestamp)
    {
      return LastModified >= timestamp;
    }

    private void Touch()
    {
      LastModified = DateTimeOffset.Now;
    }
  }

  public class FarmAlarmRepository : IAlarmRepository
  {
    private readonly FarmCameraRepository _cameras;
    private readonly AlarmNotifier _notifier;
    private readonly List<FarmAlarm> _alarms = new List<FarmAlarm>();
    private int _lastId;

    public FarmAlarmRepository(FarmCameraRepository cameras, AlarmNotifier notifier)
    {
      _cameras = cameras;
      _notifier = notifier;
    }

    public IEnumerable<IAlarm> FindAllOn(DateTime date)
    {
      lock (_alarms)
      {
        return _alarms.Where(alarm => alarm.Timestamp.Date == date.Date).ToList();
      }
    }

    public IAlarm FindOn(DateTime date, string id)
    {
      return FindAllOn(date).FirstOrDefault(alarm => alarm.Id == id);
    }

    public void TriggerAlarm(int cameraDeviceId, int policyId, string alarmText1, string alarmText2)
    {
      var camera = _cameras.GetByDeviceId((uint) cameraDeviceId);
      var alarm = new FarmAlarm(Interlocked.Increment(ref _lastId).ToString(), (alarmText1 + " " + alarmText2).Trim(), camera, policyId, DateTimeOffset.Now);
      lock (_alarms)
      {
        _alarms.Add(alarm);
      }
      _notifier.OnAlarmAdded(alarm);
    }
  }
}

namespace Calrotor.MobileBridge.ServerAdapter
{
  public class AlarmNotifier
  {
    public event EventHandler<AlarmEventArgs> AlarmAdded;

    public void OnAlarmAdded(IAlarm alarm)
    {
      var handler = AlarmAdded;
      if (handler != null)
        handler(this, new AlarmEventArgs(alarm));
    }
  }

  public class PlateNotifier
  {
    public event EventHandler<LicensePlateInstanceEventArgs> LicensePlateDetected;

    public void OnLicensePlateDetected(Lpr.Core.Model.ILicensePlateInstance plate)
    {
      var handler = LicensePlateDetected;
      if (handler != null)
        handler(this, new LicensePlateInstanceEventArgs(plate));
    }
  }
}

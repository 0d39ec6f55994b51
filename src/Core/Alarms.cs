/*
 * Contracts for alarms. An alarm belongs to a camera and a policy and has a record of its
 * acknowledgement. A repository finds alarms by day and raises new ones. Per-identity permission
 * checks are made against the alarm's camera, and an event argument carries a single alarm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Principal;

namespace Calrotor.MobileBridge
{
  public interface IAlarm
  {
    string Id { get; }
    string Name { get; }
    ICamera Camera { get; }
    int PolicyId { get; }
    DateTimeOffset Timestamp { get; }
    bool Viewed { get; set; }
    bool Acknowledged { get; }
    IAlarmAcknowledgement Acknowledgement { get; }
    string Comment { get; set; }
    /// <summary>
    /// This property is write-only: nothing in the interface reads it back.
    /// </summary>
    string Acknowledger { set; }

    /// <exception cref="NotFoundException">the alarm has no thumbnail</exception>
    Image Thumbnail { get; }

    /// <summary>
    /// It takes the settable AlarmAcknowledgement class, while readers see acknowledgements through
    /// IAlarmAcknowledgement.
    /// </summary>
    void Acknowledge(AlarmAcknowledgement acknowledgement);
    bool ModifiedSince(DateTimeOffset timestamp);
  }

  public interface IAlarmAcknowledgement
  {
    string Acknowledger { get; }
    DateTimeOffset Timestamp { get; }
    AcknowledgeReason Reason { get; }
  }

  public class AlarmAcknowledgement : IAlarmAcknowledgement
  {
    public string Acknowledger { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public AcknowledgeReason Reason { get; set; }
  }

  public enum AcknowledgeReason
  {
    Handled,
    FalseAlarm,
    Test,
    Other
  }

  public interface IAlarmRepository
  {
    /// <summary>
    /// The day is given as a DateTime, while alarms carry DateTimeOffset timestamps.
    /// </summary>
    IEnumerable<IAlarm> FindAllOn(DateTime date);

    /// <returns>the alarm, or null when that day has none with that id</returns>
    IAlarm FindOn(DateTime date, string id);

    void TriggerAlarm(int cameraDeviceId, int policyId, string alarmText1, string alarmText2);
  }

  public interface IAlarmClaimResolver
  {
    bool CanViewAlarm(IIdentity identity, ICamera camera);
    bool CanAcknowledgeAlarm(IIdentity identity, ICamera camera);
    bool CanCommentOnAlarm(IIdentity identity, ICamera camera);
  }

  public class AlarmEventArgs : EventArgs
  {
    public AlarmEventArgs(IAlarm alarm)
    {
      Alarm = alarm;
    }

    /// <summary>
    /// The private setter means only the constructor assigns the alarm.
    /// </summary>
    public IAlarm Alarm { get; private set; }
  }
}

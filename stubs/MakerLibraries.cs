// Stand-in for the maker's libraries that can't be had here: SecurityLib (licence and security
// objects), Calrotor.BaseLibCS (logging, the not-available error) and Lpr.Core.Model (plate reads and
// regions). Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SecurityLib
{
  public interface ILicense
  {
    bool CanServiceRequest();
  }

  /// <summary>
  /// Something of the farm's that users hold rights on.
  /// </summary>
  public interface ISecurityObject
  {
    /// <returns>the names of the rights the user holds on this object</returns>
    IEnumerable<string> GetRights(string user);
  }
}

namespace Calrotor.BaseLibCS
{
  public enum LogLevels
  {
    logTRACE,
    MB_STATUS
  }

  /// <summary>
  /// Writes what it is given to System.Diagnostics.Trace and to standard error.
  /// </summary>
  public static class AILog
  {
    public static void Log(Exception e)
    {
      Write("ERROR", e.ToString());
    }

    public static void Log(LogLevels level, string message)
    {
      Write(level.ToString(), message);
    }

    private static void Write(string level, string message)
    {
      var line = string.Format("{0:O} {1}: {2}", DateTime.Now, level, message);
      Trace.WriteLine(line);
      Console.Error.WriteLine(line);
    }
  }

  /// <summary>
  /// The farm can't serve the request now (the web service answers 503).
  /// </summary>
  public class NotAvailableException : Exception
  {
    public NotAvailableException(string message) : base(message) { }
  }
}

namespace Lpr.Core.Model
{
  public interface ILicensePlateInstance
  {
    int CameraId { get; }
    int Confidence { get; }
    DateTimeOffset StartTimestamp { get; }
    DateTimeOffset EndTimestamp { get; }
    string Region { get; }
    LicensePlate Plate { get; }
  }

  public class LicensePlate
  {
    public string PlateNumber { get; set; }
    public int PlateType { get; set; }
    public int ForeColor { get; set; }
    public int BackColor { get; set; }
  }

  public class LicensePlateTypeItem
  {
    public int Id { get; set; }
    public string Name { get; set; }
  }
}

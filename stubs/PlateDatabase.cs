// Stand-in for the farm's plate-recognition database and its recogniser, in memory. The recogniser
// reads a plain reads file, one read a line: camera device id;plate number;region;confidence;RFC 3339 time.
// The lines there at start are the history; each line appended later is a new read, kept and announced.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Calrotor.BaseLibCS;
using Calrotor.MobileBridge.ServerAdapter;
using Calrotor.MobileBridge.WebService;
using Lpr.Core.Model;

namespace Calrotor.MobileBridge.LPR
{
  public class PlateRead : ILicensePlateInstance
  {
    public int CameraId { get; set; }
    public int Confidence { get; set; }
    public DateTimeOffset StartTimestamp { get; set; }
    public DateTimeOffset EndTimestamp { get; set; }
    public string Region { get; set; }
    public LicensePlate Plate { get; set; }
  }

  public class PlateDatabase : IPlateRepository
  {
    private readonly Func<uint, string> _cameraIdToGuid;
    private readonly List<LicensePlateTypeItem> _regions;
    private readonly List<ILicensePlateInstance> _reads = new List<ILicensePlateInstance>();
    private readonly DataTable _plates = Table("ID", "PlateNumber", "PlateType", "Description", "ForeColor", "BackColor");
    private readonly DataTable _lists = Table("ID", "Name");
    private readonly DataTable _onLists = Table("PlateID", "ListID", "StartTime", "EndTime");

    public PlateDatabase(Func<uint, string> cameraIdToGuid, List<LicensePlateTypeItem> regions)
    {
      _cameraIdToGuid = cameraIdToGuid;
      _regions = regions;
    }

    private static DataTable Table(params string[] columns)
    {
      var table = new DataTable();
      foreach (var column in columns)
        table.Columns.Add(column, typeof (string));
      return table;
    }

    private static IEnumerable<DataRow> Rows(DataTable table, string column, object value)
    {
      return table.Rows.Cast<DataRow>().Where(row => (string) row[column] == value.ToString()).ToList();
    }

    private static void Delete(DataTable table, string column, object value)
    {
      foreach (var row in Rows(table, column, value))
        table.Rows.Remove(row);
    }

    public string CameraIdToGuid(uint cameraDeviceId)
    {
      return _cameraIdToGuid(cameraDeviceId);
    }

    public void AddRead(ILicensePlateInstance read)
    {
      lock (_reads) _reads.Add(read);
    }

    public IEnumerable<ILicensePlateInstance> FindAllOn(DateTime date)
    {
      lock (_reads) return _reads.Where(read => read.StartTimestamp.Date == date.Date).ToList();
    }

    public IEnumerable<LicensePlateTypeItem> GetPlateRegions()
    {
      return _regions;
    }

    public DataTable GetDetailedLicensePlateData()
    {
      lock (_plates) return _plates.Copy();
    }

    public void SaveLicensePlate(Guid id, string plateNumber, int foreColor, int backColor, string description, int plateType)
    {
      lock (_plates)
      {
        Delete(_plates, "ID", id);
        _plates.Rows.Add(id.ToString(), plateNumber, plateType.ToString(), description, foreColor.ToString(), backColor.ToString());
      }
    }

    public void DeleteLicensePlate(Guid id)
    {
      lock (_plates)
      {
        Delete(_plates, "ID", id);
        Delete(_onLists, "PlateID", id);
      }
    }

    public DataTable GetLicensePlateLists()
    {
      lock (_plates) return _lists.Copy();
    }

    public int AddLicensePlateList(string name)
    {
      lock (_plates)
      {
        var id = _lists.Rows.Cast<DataRow>().Select(row => int.Parse((string) row["ID"])).DefaultIfEmpty(0).Max() + 1;
        _lists.Rows.Add(id.ToString(), name);
        return id;
      }
    }

    public void SaveLicensePlateList(int id, string name)
    {
      lock (_plates)
      {
        foreach (var row in Rows(_lists, "ID", id))
          row["Name"] = name;
      }
    }

    public void DeleteLicensePlateList(int id)
    {
      lock (_plates)
      {
        Delete(_lists, "ID", id);
        Delete(_onLists, "ListID", id);
      }
    }

    public DataTable GetLicensePlateListsForPlate(Guid plateId)
    {
      var result = Table("ID", "Name", "StartTime", "EndTime");
      lock (_plates)
      {
        foreach (var onList in Rows(_onLists, "PlateID", plateId))
          foreach (var list in Rows(_lists, "ID", onList["ListID"]))
            result.Rows.Add(list["ID"], list["Name"], onList["StartTime"], onList["EndTime"]);
      }
      return result;
    }

    public void AssignLicensePlateToList(Guid plateId, int listId, long startTime, long endTime)
    {
      lock (_plates)
      {
        RemoveLicensePlateFromList(plateId, listId);
        _onLists.Rows.Add(plateId.ToString(), listId.ToString(), startTime.ToString(), endTime.ToString());
      }
    }

    public void RemoveLicensePlateFromList(Guid plateId, int listId)
    {
      lock (_plates)
      {
        foreach (var row in Rows(_onLists, "PlateID", plateId).Where(row => (string) row["ListID"] == listId.ToString()))
          _onLists.Rows.Remove(row);
      }
    }

    public bool IsLicensePlateInLists(string plateNumber, int plateType, int[] listIds, long time)
    {
      lock (_plates)
      {
        return Rows(_plates, "PlateNumber", plateNumber)
          .Where(plate => (string) plate["PlateType"] == plateType.ToString())
          .SelectMany(plate => Rows(_onLists, "PlateID", plate["ID"]))
          .Any(onList => listIds.Contains(int.Parse((string) onList["ListID"]))
                         && long.Parse((string) onList["StartTime"]) <= time
                         && time <= long.Parse((string) onList["EndTime"]));
      }
    }
  }

  public class PlateRecognizer : IDisposable
  {
    private readonly string _path;
    private readonly PlateDatabase _database;
    private readonly PlateNotifier _notifier;
    private readonly Timer _timer;
    private long _position;

    public PlateRecognizer(string path, PlateDatabase database, PlateNotifier notifier)
    {
      _path = path;
      _database = database;
      _notifier = notifier;
      ReadNewLines(false);
      _timer = new Timer(state => ReadNewLines(true), null, 500, 500);
    }

    private void ReadNewLines(bool announce)
    {
      lock (_database)
      {
        if (!File.Exists(_path)) return;
        using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          if (stream.Length < _position) _position = 0;
          stream.Position = _position;
          var text = new StreamReader(stream).ReadToEnd();
          var complete = text.LastIndexOf('\n') + 1;
          _position += System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, complete));
          foreach (var line in text.Substring(0, complete).Split('\n').Where(l => l.Trim().Length > 0))
          {
            PlateRead read;
            try
            {
              read = Parse(line.Trim());
            }
            catch (Exception e)
            {
              AILog.Log(LogLevels.MB_STATUS, string.Format("Skipped plate read '{0}': {1}", line.Trim(), e.Message));
              continue;
            }
            _database.AddRead(read);
            if (announce) _notifier.OnLicensePlateDetected(read);
          }
        }
      }
    }

    private PlateRead Parse(string line)
    {
      var fields = line.Split(';');
      var cameraId = int.Parse(fields[0]);
      _database.CameraIdToGuid((uint) cameraId); // throws for an unknown camera, whose read is skipped
      var time = fields[4].FromRFC3339();
      var region = _database.GetPlateRegions().FirstOrDefault(r => r.Name == fields[2]);
      return new PlateRead
      {
        CameraId = cameraId,
        Plate = new LicensePlate { PlateNumber = fields[1], PlateType = region == null ? 0 : region.Id },
        Region = fields[2],
        Confidence = int.Parse(fields[3]),
        StartTimestamp = time,
        EndTimestamp = time
      };
    }

    public void Dispose()
    {
      _timer.Dispose();
    }
  }
}

using System;
using System.Collections.Generic;
using System.Data;
using Lpr.Core.Model;

namespace Calrotor.MobileBridge
{
  /// <summary>
  /// The plate-recognition database: reads, known plates (ID, PlateNumber, PlateType, Description,
  /// ForeColor, BackColor), plate lists (ID, Name) and the plates' places on lists (ID, Name,
  /// StartTime, EndTime).
  /// </summary>
  public interface IPlateRepository
  {
    string CameraIdToGuid(uint cameraDeviceId);
    IEnumerable<ILicensePlateInstance> FindAllOn(DateTime date);
    IEnumerable<LicensePlateTypeItem> GetPlateRegions();
    DataTable GetDetailedLicensePlateData();
    void SaveLicensePlate(Guid id, string plateNumber, int foreColor, int backColor, string description, int plateType);
    void DeleteLicensePlate(Guid id);
    DataTable GetLicensePlateLists();
    int AddLicensePlateList(string name);
    void SaveLicensePlateList(int id, string name);
    void DeleteLicensePlateList(int id);
    DataTable GetLicensePlateListsForPlate(Guid plateId);
    void AssignLicensePlateToList(Guid plateId, int listId, long startTime, long endTime);
    void RemoveLicensePlateFromList(Guid plateId, int listId);
    bool IsLicensePlateInLists(string plateNumber, int plateType, int[] listIds, long time);
  }

  public class LicensePlateInstanceEventArgs : EventArgs
  {
    public LicensePlateInstanceEventArgs(ILicensePlateInstance plate)
    {
      Plate = plate;
    }

    public ILicensePlateInstance Plate { get; private set; }
  }
}

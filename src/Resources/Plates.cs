/*
 * Exposes licence-plate data over WCF REST (Web HTTP) endpoints: the day's plate log, regions,
 * detailed plate records, plate CRUD, named plate lists, plate-to-list assignments with time
 * windows, and a check for whether a plate is in given lists. Each route parses its URI segments
 * as int, long or Guid and passes them to the repository, which does the real work. Where the
 * repository returns a DataTable, every row is copied column by column into a DTO array. The
 * shared plate log code comes from the ListBase base class, as in the alarms service.
 */
using Lpr.Core.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using Calrotor.MobileBridge.WebService.DTO;

namespace Calrotor.MobileBridge.WebService.Resources
{
    /// <summary>
    /// One shared instance handles requests concurrently, so the readonly repository is the only
    /// state that requests share.
    /// </summary>
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Plates : ListBase
    {
        private readonly IPlateRepository _plateRepository;

        public Plates(IPlateRepository plateRepository)
            : this(plateRepository, DefaultMaximumNumberOfResult)
        {
        }

        public Plates(IPlateRepository plateRepository, int maximumNumberOfResult)
            : base(maximumNumberOfResult)
        {
            // The null check at construction lets every route use the repository without testing
            // it.
            if (plateRepository == null)
                throw new ArgumentNullException("plateRepository");
            _plateRepository = plateRepository;
        }

        [OperationContract]
        [WebGet(UriTemplate = "/today")]
        public void GetToday()
        {
            RedirectToTodays();
        }

        protected override string ItemsOnDate(DateTime date)
        {
            return ResourceUris.PlatesOnDate(date);
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{year}/{month}/{day}")]
        public PlateLogDTO[] AllOnDate(string year, string month, string day)
        {
            var date = ParseDateFromUri(year, month, day);
            return PlatesOnDate(date);
        }

        public PlateLogDTO[] PlatesOnDate(DateTime date)
        {
            // The day is matched by calendar date only; the newest StartTimestamp comes first and
            // the list is capped at _maxResults. No claim filtering is applied here.
            var platesOnDate = _plateRepository.FindAllOn(date.Date);

            return platesOnDate
                .OrderByDescending(plate => plate.StartTimestamp)
                .Take(_maxResults)
                .Select(plate => plate.ToPlateDTO(_plateRepository))
                .ToArray();
        }

        [OperationContract]
        [WebGet(UriTemplate = "/regions")]
        public PlateRegionDTO[] GetPlateRegions()
        {
            var returnSet = new List<PlateRegionDTO>();
            // Only Id and Name are copied from each region item.
            foreach (LicensePlateTypeItem item in _plateRepository.GetPlateRegions())
            {
                returnSet.Add(new PlateRegionDTO { Id = item.Id, Name = item.Name });
            }
            
            return returnSet.ToArray();
        }

        [OperationContract]
        [WebGet(UriTemplate="")]
        public PlateDTO[] GetDetailedLicensePlateData()
        {
            var returnSet = new List<PlateDTO>();
            foreach (DataRow plateRow in _plateRepository.GetDetailedLicensePlateData().Rows)
            {
                var p = new PlateDTO
                {
                    Id = new Guid(plateRow["ID"].ToString()),
                    PlateNumber = plateRow["PlateNumber"].ToString(),
                    PlateType = int.Parse(plateRow["PlateType"].ToString()),
                    Description = plateRow["Description"].ToString(),
                    ForeColor = int.Parse(plateRow["ForeColor"].ToString()),
                    BackColor = int.Parse(plateRow["BackColor"].ToString())
                };
                returnSet.Add(p);
            }

            return returnSet.ToArray();
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/{plateId}/{plateNumber}/{description}/{regionId}")]
        public void SaveLicensePlate(string plateId, string plateNumber, string description, string regionId)
        {
            // A malformed plateId throws FormatException before the repository is reached.
            Guid id = new Guid(plateId);
            // Both numeric arguments between plateNumber and description are always passed as zero
            // from this route.
            _plateRepository.SaveLicensePlate(id, plateNumber, 0, 0, description, int.Parse(regionId));
        }

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/{plateId}")]
        public void DeleteLicensePlate(string plateId)
        {
            // The id must parse as a Guid; the repository does the delete.
            _plateRepository.DeleteLicensePlate(new Guid(plateId));
        }

        [OperationContract]
        [WebGet(UriTemplate = "/list")]
        public PlateListDTO[] GetLicensePlateLists()
        {
            var returnSet = new List<PlateListDTO>();
            foreach (DataRow plateRow in _plateRepository.GetLicensePlateLists().Rows)
            {
                // Each list row must have an integer ID column and a Name column.
                returnSet.Add(new PlateListDTO { Id = int.Parse(plateRow["ID"].ToString()), Name = plateRow["Name"].ToString() });
            }

            return returnSet.ToArray();
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/list/{listName}")]
        public int AddLicensePlateList(string listName)
        {
            // The int that the repository returns for the new list is passed straight back to the
            // client.
            return _plateRepository.AddLicensePlateList(listName);
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/list/{listId}/{listName}")]
        public void SaveLicensePlateList(string listId, string listName)
        {
            // listId must be an integer; the list's new name comes straight from the URI segment.
            _plateRepository.SaveLicensePlateList(int.Parse(listId), listName);
        }

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/list/{listId}")]
        public void DeleteLicensePlateList(string listId)
        {
            _plateRepository.DeleteLicensePlateList(int.Parse(listId));
        }

        [OperationContract]
        [WebGet(UriTemplate = "/list/{plateId}")]
        public PlateToPlateListDTO[] GetLicensePlateListsForPlate(string plateId)
        {
            var returnSet = new List<PlateToPlateListDTO>();
            foreach (DataRow plateRow in _plateRepository.GetLicensePlateListsForPlate(new Guid(plateId)).Rows)
            {
                // StartTime and EndTime are parsed as long, the same type that
                // AssignLicensePlateToList accepts for the window.
                returnSet.Add(new PlateToPlateListDTO { Id = int.Parse(plateRow["ID"].ToString()), Name = plateRow["Name"].ToString(), StartTime = long.Parse(plateRow["StartTime"].ToString()), EndTime = long.Parse(plateRow["EndTime"].ToString()) });
            }

            return returnSet.ToArray();
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/list/{plateId}/{listId}/{startTime}/{endTime}")]
        public void AssignLicensePlateToList(string plateId, string listId, string startTime, string endTime)
        {
            // All four segments are parsed before the call, so any malformed one fails the request
            // with no change made.
            _plateRepository.AssignLicensePlateToList(new Guid(plateId), int.Parse(listId), long.Parse(startTime), long.Parse(endTime));
        }

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/list/{plateId}/{listId}")]
        public void RemoveLicensePlateFromList(string plateId, string listId)
        {
            _plateRepository.RemoveLicensePlateFromList(new Guid(plateId), int.Parse(listId));
        }

        [OperationContract]
        [WebGet(UriTemplate = "/list/{plateNumber}/{regionId}/{listIds}/{detectedTime}")]
        public bool IsPlateInLists(string plateNumber, string regionId, string listIds, string detectedTime)
        {
            // An empty list selection answers false without a repository call.
            if(listIds == String.Empty)
                return false;
            var ids = new List<int>();
            // listIds is comma-separated, so "2,5" becomes [2, 5]; an empty element such as in
            // "2,,5" makes int.Parse throw.
            foreach(var listId in listIds.Split(','))
                ids.Add(int.Parse(listId));
            return _plateRepository.IsLicensePlateInLists(plateNumber, int.Parse(regionId), ids.ToArray(), long.Parse(detectedTime));
        }

    }
}

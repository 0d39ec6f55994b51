/*
 * Lists every view from the repository as DTOs for authorized clients and returns an empty array
 * to everyone else.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Linq;
using Calrotor.MobileBridge.WebService.DTO;

namespace Calrotor.MobileBridge.WebService.Resources {
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class Views {
        
        private readonly IRepository<IView, string> _viewRepository;

        public Views(IRepository<IView, string> viewRepository) {
            if(viewRepository == null) {
                throw new System.ArgumentNullException(nameof(viewRepository));
            }
            _viewRepository = viewRepository;
        }

        [OperationContract]
        [WebGet(UriTemplate = "")]
        public ViewDTO[] GetAll()
        {
            if (!Root.IsAuthorizedClient) return new ViewDTO[0];

            // Each view is converted one by one, with no filtering by claim or right.
            return _viewRepository.GetAllItems().Select(iview => Converter.ToViewDTO(iview)).ToArray();
        }
    }
}

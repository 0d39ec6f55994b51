/*
 * Exposes a WCF REST resource that returns every carousel from the injected repository, converted
 * to DTOs, or an empty array when the caller is not an authorized client. One service instance
 * serves concurrent calls, so the only state it shares between them is the readonly repository
 * reference set in the constructor.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.DTO;
using Converter = Calrotor.MobileBridge.WebService.DTO.Converter;

namespace Calrotor.MobileBridge.WebService.Resources
{
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Carousels
    {
        private readonly IRepository<ICarousel, string> _carouselRepository;

        public Carousels(IRepository<ICarousel, string> carouselRepository)
        {
            if (carouselRepository == null)
                throw new ArgumentNullException("carouselRepository");
            _carouselRepository = carouselRepository;
        }

        [OperationContract]
        [WebGet(UriTemplate = "")]
        public CarouselDTO[] GetAll()
        {
            // An unauthorized caller gets an empty array with the default status, not an error.
            if(!Root.IsAuthorizedClient)
                return new CarouselDTO[0];
            return _carouselRepository.GetAllItems().Select(icarousel => ICarouselToCarouselDTO(icarousel)).ToArray();
        }

        private CarouselDTO ICarouselToCarouselDTO(ICarousel icarousel)
        {
            return icarousel.ToCarouselDTO();
        }
    }
}

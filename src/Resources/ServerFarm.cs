/*
 * Exposes a single GET operation that checks the video export right on the injected farm security
 * object and answers 202 Accepted when the check returns.
 */
using System;
using SecurityLib;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using Calrotor.MobileBridge.WebService.Authorization;

namespace Calrotor.MobileBridge.WebService.Resources
{
    /// <summary>
    /// Services the operational needs defined in the ServerFarm resource.
    /// </summary>
    [ServiceContract]
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServerFarm
    {
        private readonly ISecurityObject _farm;

        public ServerFarm(ISecurityObject farm)
        {
            if (farm == null)
            {
                throw new ArgumentNullException("farm");
            }

            _farm = farm;
        }

        /// <summary>
        /// The route is ResourceUris.ServerFarmExportVideoRight, "/videoExportRight".
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = ResourceUris.ServerFarmExportVideoRight)]
        public void EnsureVideoExportRight()
        {
            // The status is set only after this check returns, so if the check throws, 202 is
            // never set.
            _farm.EnsureHasExportVideoRight();
            ResourceHelpers.SetStatusCode(HttpStatusCode.Accepted);
        }
    }
}

/*
 * Lets thin clients ask whether they belong to a video wall and report connection status and view
 * changes, delegating each call to the injected IThinClientUpdater. Unauthorized callers get false
 * or a silent no-op.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System;

namespace Calrotor.MobileBridge.WebService.Resources {
    
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class ThinClients {

        private readonly IThinClientUpdater _thinClientUpdater;

        public ThinClients(IThinClientUpdater thinClientUpdater) {
            if (thinClientUpdater == null) {
                throw new ArgumentNullException(nameof(thinClientUpdater));
            }
            this._thinClientUpdater = thinClientUpdater;
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{id}")]
        public bool InVideoWall(string id) {
            if (!Root.IsAuthorizedClient) return false;

            return _thinClientUpdater.InVideoWall(id);
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/{id}/connectionStatus")]
        public void ConnectionStatus(string id) {
            if (!Root.IsAuthorizedClient) return;

            var body     = OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>();
            // The raw body is read as UTF-8 text; Convert.ToBoolean accepts "true" or "false" in
            // any case, and any other text throws a FormatException.
            bool status  = Convert.ToBoolean(Encoding.UTF8.GetString(body));
            _thinClientUpdater.SetThinClientConnectionStatus(id, status);
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/{id}/viewChanged")]
        public void ViewChanged(string id) {
            if (!Root.IsAuthorizedClient) return;

            _thinClientUpdater.NotifyThinClientUpdated(id);
        }
    }
}

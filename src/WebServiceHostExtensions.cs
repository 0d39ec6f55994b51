/*
 * Extension methods that attach service behaviours, an authorization manager and a
 * username/password validator to a WebServiceHost while each host is configured.
 */
using System.IdentityModel.Selectors;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Web;

namespace Calrotor.MobileBridge.WebService
{
    public static class WebServiceHostExtensions
    {
        public static void AddMessageInspector(this WebServiceHost host, IServiceBehavior behavior)
        {
            // Any service behaviour can be passed; adding it to the host description applies it to
            // every endpoint of the host.
            host.Description.Behaviors.Add(behavior);
        }

        public static void SetAuthorizationManager(this WebServiceHost host, ServiceAuthorizationManager authManager)
        {
            host.Authorization.ServiceAuthorizationManager = authManager;
        }

        // WebServiceHost automatically reconfigures validator when credentials change, so we have to do it a little more indirectly
        public static void SetCustomValidator(this WebServiceHost host, UserNamePasswordValidator validator)
        {
            UserNamePasswordServiceCredential credentials = host.Credentials.UserNameAuthentication;
            credentials.CustomUserNamePasswordValidator = validator;
            // Setting the mode to Custom makes WCF call the validator assigned above instead of
            // its built-in username checks.
            credentials.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
        }
    }
}

using System.ServiceModel;
using System.Threading;

namespace Calrotor.MobileBridge.WebService
{
    public static class Utils
    {
        public static Thread CreateWorkerThread(string sName, ThreadStart func)
        {
            var thr = new Thread(func)
            {
                IsBackground = true,
                Name = sName
            };
            thr.Start();
            return thr;
        }    
    }
}

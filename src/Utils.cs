/*
 * Small helpers that start a named background worker thread and find this machine's IPv4 address.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;

namespace Calrotor.MobileBridge.WebService
{
    public static class Utils
    {
        public static Thread CreateWorkerThread(string sName, ThreadStart func)
        {
            // A background thread does not keep the process alive, so the worker ends when the
            // last foreground thread exits.
            var thr = new Thread(func)
            {
                IsBackground = true,
                Name = sName
            };
            // The thread is already running when it is returned, and callers keep the handle to
            // join or inspect it.
            thr.Start();
            return thr;
        }    

        // The first IPv4 address of a running, non-loopback interface of this machine; null when there is none.
        public static string GetIPAddress()
        {
            // Interfaces are scanned in the order the system reports them, so with several
            // adapters up that order decides which one is picked. IPv6 addresses are skipped.
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            return address == null ? null : address.ToString();
        }
    }
}

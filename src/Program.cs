/*
 * The process entry point. It reads appSettings, builds the farm container from two data files
 * resolved against the program's folder, and gives a ServiceActivatorFactory one push subscription
 * handler and a video proxy. It then starts the REST activator and the event server. The event
 * server reuses the factory's authenticator, authorization manager and SSL setting. Main blocks
 * until Ctrl+C, then stops the event server before the activator, the reverse of start order.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Calrotor.MobileBridge.CalrotorAdapter;
using Calrotor.MobileBridge.ServerAdapter;

namespace Calrotor.MobileBridge.WebService
{
    /// <summary>
    /// Starts the REST API and, on the next port, the event server, until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // each host's receive loop holds a pool thread while it waits; with too few, requests queue for seconds
            ThreadPool.SetMinThreads(64, 64);
            var settings = ConfigurationManager.AppSettings;
            // Throws if BASE_URI is missing or is not an absolute URI. Its port also fixes the
            // event port: 8443 gives 8444.
            var baseUri = new Uri(settings["BASE_URI"]);
            var certThumbprint = settings["CERTIFICATE_THUMBPRINT"];
            var container = new ServerDependencyContainer(InBaseDirectory(settings["FARM_DATA_FILE"]), InBaseDirectory(settings["PLATE_READS_FILE"]));
            var subscriptionHandlers = new ISubscriptionHandler[] { new PushNotificationService("push") };
            var videoProxy = new VideoProxy(int.Parse(settings["VIDEO_PROXY_PORT"]));

            var factory = new ServiceActivatorFactory(baseUri, container, subscriptionHandlers, certThumbprint, settings["HOST_IP"], videoProxy)
            {
                MaximumNumberOfResults = int.Parse(settings["MAXIMUM_NUMBER_OF_RESULTS"])
            };
            var activator = factory.Create();
            activator.Start();
            var eventServer = new EventServer.EventServer(baseUri.Port + 1, factory.Authenticator, factory.CreateAuthorizationManager(), container, factory.SSL, certThumbprint);
            eventServer.Start();
            Console.WriteLine("Serving {0}, events on port {1}; Ctrl+C stops", baseUri, baseUri.Port + 1);

            var stop = new ManualResetEvent(false);
            // Setting Cancel to true keeps Ctrl+C from ending the process, so the stop calls below
            // still run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            eventServer.Stop();
            activator.Stop();
        }

        private static string InBaseDirectory(string path)
        {
            // A relative name such as farm.xml lands in the program's folder, and Path.Combine
            // returns an absolute path unchanged. An empty or missing setting gives null.
            return string.IsNullOrEmpty(path) ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
    }
}

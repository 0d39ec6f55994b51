/*
 * Opens and closes a group of service hosts together, so callers can start or stop them all with
 * one call. Both constructors end up holding one sequence of IServiceHost objects, and raw WCF
 * hosts are wrapped in adapters first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace Calrotor.MobileBridge.WebService
{
    public class ServiceActivator : IServiceActivator
    {
        private readonly IEnumerable<IServiceHost> _hosts;

        /// <summary>
        /// The Select is deferred, so each Start or Stop wraps the same hosts in fresh adapters. A
        /// null sequence fails inside Select, before the null check below runs.
        /// </summary>
        public ServiceActivator(IEnumerable<ServiceHostBase> hosts) : this(hosts.Select(host => new ServiceHostAdapter(host)))
        {
        }

        public ServiceActivator(IEnumerable<IServiceHost> hosts)
        {
            if (hosts == null) {
                throw new ArgumentNullException("hosts");
            }
            _hosts = hosts;
        }

        public void Start()
        {
            // Hosts open in sequence order. If one throws, the hosts after it stay unopened.
            foreach (var host in _hosts)
            {
                host.Open();
            }
        }

        public void Stop()
        {
            foreach (var host in _hosts)
            {
                host.Close();
            }
        }
    }
}

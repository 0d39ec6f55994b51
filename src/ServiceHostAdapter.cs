/*
 * Lets a WCF ServiceHostBase be driven through IServiceHost by forwarding Open and Close.
 * Disposing it closes the host and swallows any exception that Close throws.
 */
using System;
using System.ServiceModel;

namespace Calrotor.MobileBridge.WebService
{
	class ServiceHostAdapter : IServiceHost, IDisposable
	{
		private readonly ServiceHostBase _host;

		public ServiceHostAdapter(ServiceHostBase host)
		{
			if (host == null) {
				throw new ArgumentNullException("host");
			}
			_host = host;
		}

		public void Open()
		{
			_host.Open();
		}

		public void Close()
		{
			_host.Close();
		}

		public void Dispose()
		{
			try
			{
				Close();
			}
			catch
			{	// eat any exceptions
			}
		}
	}
}

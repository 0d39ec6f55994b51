/*
 * Lifecycle contracts: one with Start and Stop, one with Open and Close.
 */
using System;

namespace Calrotor.MobileBridge.WebService
{
    public interface IServiceActivator
    {
        void Start();
        void Stop();
    }

    public interface IServiceHost
    {
        void Open();
        void Close();
    }
}

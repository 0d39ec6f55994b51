// Stand-in for Windows' HTTP Server API wrapper (Calrotor.HttpServerApi): under Mono it makes a port
// serve a certificate the way Mono's HttpListener reads server certificates, as the files
// <port>.cer and <port>.pvk in ~/.config/.mono/httplistener.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Calrotor
{
  public enum HttpServerApiConfigurationAction
  {
    AddOrUpdate
  }

  public static class HttpServerApi
  {
    private const uint PvkMagic = 0xb0b5f11e;
    private const uint KeyExchange = 1;

    /// <exception cref="UnauthorizedAccessException">the certificate's key or the listener's folder can't be had</exception>
    public static void ModifySslCertificateToAddressBinding(string ipAddress, int port, string certThumbprint, StoreName storeName, HttpServerApiConfigurationAction action)
    {
      var store = new X509Store(storeName, StoreLocation.LocalMachine);
      store.Open(OpenFlags.ReadOnly);
      var found = string.IsNullOrEmpty(certThumbprint)
        ? new X509Certificate2Collection()
        : store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, false);
      store.Close();
      if (found.Count == 0 || !found[0].HasPrivateKey)
        throw new UnauthorizedAccessException(string.Format("No certificate with its key has thumbprint {0}", certThumbprint));

      var certificate = found[0];
      var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
      Directory.CreateDirectory(folder);
      File.WriteAllBytes(Path.Combine(folder, port + ".cer"), certificate.RawData);

      var key = ((RSACryptoServiceProvider) certificate.PrivateKey).ExportCspBlob(true);
      using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, port + ".pvk"))))
      {
        // PVK header: magic, reserved, key type, encrypted, salt length, key length; then the key blob
        foreach (var field in new[] { PvkMagic, 0u, KeyExchange, 0u, 0u, (uint) key.Length })
          writer.Write(field);
        writer.Write(key);
      }
    }
  }
}

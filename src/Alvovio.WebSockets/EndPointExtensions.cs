using System.Net;

namespace Alvovio.WebSockets
{
  /// <summary>
  /// Endpoint types other than IPEndPoint or DnsEndPoint give a port of -1 and an empty address.
  /// </summary>
  public static class EndPointExtensions
  {
    /// <summary>
    /// Port of the endpoint.
    /// </summary>
    /// <param name="ep">Endpoint</param>
    /// <returns>Port, or -1 if unknown</returns>
    public static int Port(this EndPoint ep)
    {
      var iep = ep as IPEndPoint;
      if (iep != null)
        return iep.Port;
      var dep = ep as DnsEndPoint;
      if (dep != null)
        return dep.Port;
      return -1;
    }

    /// <summary>
    /// Address of the endpoint.
    /// </summary>
    /// <param name="ep">Endpoint</param>
    /// <returns>Address</returns>
    public static string Address(this EndPoint ep)
    {
      var iep = ep as IPEndPoint;
      if (iep != null)
        return iep.Address.ToString();
      var dep = ep as DnsEndPoint;
      // A DnsEndPoint reports its host name as given, without resolving it.
      if (dep != null)
        return dep.Host;
      return string.Empty;
    }

    /// <summary>
    /// Retrieve remote address from request
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static IPEndPoint GetRemoteAddress(this HttpListenerRequest request)
    {
      return request.RemoteEndPoint;
    }
  }
}

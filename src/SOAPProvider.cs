namespace Workload
{
  /// <summary>
  /// Provider that fetches the package list and the manifests through the SOAP service at Url; every
  /// other call is HTTPProvider's.
  /// </summary>
  internal class SOAPProvider : HTTPProvider
  {
    public override string GetWorkload(bool silent)
    {
      Credentials c = GetCredentials();
      return CreateService().GetWorkload(c.user, c.domain, c.machine, c.os, c.lang);
    }

    public override string GetManifest(string productID, string version, string guid)
    {
      return CreateService().GetManifest(productID, version, guid);
    }

    private WorkloadService.Workload CreateService()
    {
      WorkloadService.Workload service = new WorkloadService.Workload();
      service.Url = Url;
      return service;
    }
  }
}

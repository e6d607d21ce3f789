// Does the web host's part for the permissions service: opens PermissionsCentralService in a WCF
// ServiceHost on the endpoint that this program's .config names, and serves until it is stopped.
using System;
using System.ServiceModel;
using System.Threading;
using DataStorage.Permissions.Service;

internal static class Program
{
    private static void Main()
    {
        var host = new ServiceHost(typeof(PermissionsCentralService));
        host.Open();
        foreach (var endpoint in host.Description.Endpoints)
            Console.WriteLine("Listening on " + endpoint.Address);
        Thread.Sleep(Timeout.Infinite);
    }
}

/*
 * Hosts LabDocReceiver over BasicHttpBinding at the address in the ServiceAddress appSetting,
 * where the empty relative address puts the endpoint, until Enter closes the host.
 */
using LIB.Tools.Utils;

using System;
using System.ServiceModel;

namespace LaboratoryDataReceiver
{
    public class Program
    {
        public static void Main()
        {
            ServiceHost host = new ServiceHost(typeof(LabDocReceiver), new Uri(Config.GetConfigValue("ServiceAddress")));
            host.AddServiceEndpoint(typeof(ILabDocReceiver), new BasicHttpBinding(), "");
            host.Open();
            Console.WriteLine("Listening on " + host.BaseAddresses[0] + ", Enter stops.");
            Console.ReadLine();
            host.Close();
        }
    }
}

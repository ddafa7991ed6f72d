/*
 * Runs the WCF service host in a console window and prints each configured endpoint address.
 */
using System;
using System.ServiceModel;

namespace CATOrganizerHost
{
    // Serves CATOrganizerService as App.config sets it up, until Enter is pressed.
    static class Program
    {
        static void Main()
        {
            var host = new ServiceHost(typeof(CATOrganizerSvcLib.CATOrganizerService));
            host.Open();
            foreach (var endpoint in host.Description.Endpoints)
                Console.WriteLine("CATOrganizerService at " + endpoint.Address);
            Console.WriteLine("Press Enter to stop.");
            // Blocking here keeps the host open, while WCF serves calls on its own threads.
            Console.ReadLine();
            host.Close();
        }
    }
}

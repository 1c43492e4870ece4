/*
 * Entry point that hands a PrintService to the service control manager.
 */
using System.ServiceProcess;

namespace dramerio.Obiwan.Core
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new PrintService());
        }
    }
}

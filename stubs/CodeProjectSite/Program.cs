// Starts the stand-in article site of Site.cs: CodeProjectSite.exe PORT DATAFILE
using System;
using System.Threading;

namespace CodeProjectSite
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: CodeProjectSite.exe PORT DATAFILE");
                return 2;
            }

            using (var site = new Site(args[1], port))
            {
                Console.WriteLine("Serving " + args[1] + " on 127.0.0.1:" + site.Port + "; set Options, Proxy, Address to http://127.0.0.1:" + site.Port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

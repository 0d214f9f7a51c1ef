// Stand-in for the municipality's NFS-e web service: starts it on the prefix it is given
// (for example http://127.0.0.1:8080/) and runs until it is stopped.
using System;
using System.Threading;

namespace servidor_digifred
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("uso: mono servidor_digifred.exe http://127.0.0.1:8080/");
                return 2;
            }
            new Servidor(args[0]).Inicia();
            Console.WriteLine("Web service NFS-e (stand-in) em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

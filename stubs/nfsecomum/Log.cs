// Stand-in for the NFS-e integrator's library nfsecomum: the integrator's log, a file in the
// working directory.
using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        private const string ARQUIVO = "integrador.log";
        private static readonly object trava = new object();

        public static void WriteLine(string linha)
        {
            lock (trava)
                File.AppendAllText(ARQUIVO, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }
}

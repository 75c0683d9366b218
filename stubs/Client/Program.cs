// SUBSTITUTO (stand-in) do cliente do jogo Tibia, para testes e ensaios:
// acrescenta uma linha com a pasta de trabalho e os argumentos em
// client.log, nessa mesma pasta, e sai.
using System;
using System.IO;

namespace Client
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            string folder = Environment.CurrentDirectory;
            File.AppendAllText(Path.Combine(folder, "client.log"),
                               folder + "\t" + string.Join(" ", args) + Environment.NewLine);
        }
    }
}

/*
 * Checks Updater against the local release server; each test rewrites the shared release folder
 * through fx.Release and updates a new folder. The cases cover a first full download followed by a
 * run that changes nothing, and which files get fetched again. They also cover the decision
 * without digests and the resuming of a .part file with a Range request. The last case checks the
 * error texts for a missing release, an empty one and an unreachable server. Tests that alter the
 * shared server, its Digests flag or Console output restore them in finally.
 */
using System;
using System.IO;
using Xunit;
using static AlneTro.Tests.ServerFixture;

namespace AlneTro.Tests
{
    [Collection("servidor")]
    public class UpdaterTests
    {
        private readonly ServerFixture fx;

        public UpdaterTests(ServerFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void PastaVazia_RecebeTudo_DepoisNadaMaisBaixa()
        {
            // Seeding Random with 1 gives the same 300000 bytes on every run.
            byte[] data = new byte[300000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(fx.Release(true), "Tibia.dat"), data);
            string dir = fx.NewFolder();

            Assert.Equal("Atualização concluída!", fx.Update(dir).Status);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "Tibia.dat")));
            // A successful update is expected to leave launcher.cache in the install folder.
            Assert.True(File.Exists(Path.Combine(dir, "launcher.cache")));
            // The file's write time after the first update is kept; an unchanged time after the
            // second run shows the file was not written again.
            DateTime stamp = File.GetLastWriteTimeUtc(Path.Combine(dir, "Tibia.dat"));
            Assert.Equal("Seu jogo já está atualizado.", fx.Update(dir).Status);
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(dir, "Tibia.dat")));
        }

        [Fact]
        public void Regras_SoBaixaDeNovoOQueMudouOuEstragou_PreservadoFica()
        {
            string rel = fx.Release(true), dir = fx.NewFolder();
            // The first update installs a, b and c from the release, while Tibia.exe already
            // exists locally with other content.
            foreach (string name in new string[] { "a", "b", "c", "Tibia.exe" }) Write(rel, name, "novo");
            Write(dir, "Tibia.exe", "local");
            fx.Update(dir);

            Write(rel, "a", "mudou");   // mudou no servidor
            // "ruim" has the same four-byte length as "novo", so a size check alone would not
            // notice the damage.
            Write(dir, "b", "ruim");    // estragou aqui, mesmo tamanho
            // c changes nowhere, so its write time must stay the same.
            DateTime stamp = File.GetLastWriteTimeUtc(Path.Combine(dir, "c"));
            Assert.Equal("Atualização concluída!", fx.Update(dir).Status);
            Assert.Equal("mudou", Read(dir, "a"));
            Assert.Equal("novo", Read(dir, "b"));
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(dir, "c")));
            // The local Tibia.exe keeps its content through both updates, although the release
            // holds a different one.
            Assert.Equal("local", Read(dir, "Tibia.exe"));
        }

        [Fact]
        public void Regras_SemDigest_SoBaixaQuandoMudaUpdatedAt()
        {
            string rel = fx.Release(true), dir = fx.NewFolder(), a = Path.Combine(rel, "a");
            DateTime t1 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Without digests, the release JSON omits "digest". The flag lives on the shared
            // server, so it is reset in finally.
            fx.Server.Digests = false;
            try
            {
                Write(rel, "a", "aaaa");
                // The server reports the file's last write time as updated_at, so fixing the time
                // fixes that field.
                File.SetLastWriteTimeUtc(a, t1);
                fx.Update(dir);

                // Same length and same updated_at with other content: the update must report
                // nothing to do, so without a digest the content itself is not compared.
                Write(rel, "a", "AAAA");   // mesmo tamanho e mesmo updated_at: fica
                File.SetLastWriteTimeUtc(a, t1);
                Assert.Equal("Seu jogo já está atualizado.", fx.Update(dir).Status);

                // Moving updated_at one day later, with the size unchanged, is enough for the new
                // content to be fetched.
                File.SetLastWriteTimeUtc(a, t1.AddDays(1));
                fx.Update(dir);
                Assert.Equal("AAAA", Read(dir, "a"));
            }
            finally
            {
                fx.Server.Digests = true;
            }
        }

        [Fact]
        public void Download_RetomaOPart_EParteErradaEBaixadaDeNovo()
        {
            // half holds the first 100000 of the 200000 bytes.
            byte[] data = new byte[200000], half = new byte[100000];
            new Random(2).NextBytes(data);
            Array.Copy(data, half, half.Length);
            File.WriteAllBytes(Path.Combine(fx.Release(true), "grande"), data);
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            // The server logs each request path and Range header to Console in this same process,
            // so the output is captured to check the request. SetOut is process-wide and is
            // restored in finally.
            Console.SetOut(log);
            try
            {
                // a parte certa e retomada com Range; a errada falha no hash e e baixada de novo
                foreach (byte[] part in new byte[][] { half, new byte[100000] })
                {
                    // On the first pass the part matches the start of the file; on the second it
                    // is 100000 zero bytes. Each pass uses a new folder and must end with the
                    // full, correct file.
                    string dir = fx.NewFolder();
                    File.WriteAllBytes(Path.Combine(dir, "grande.part"), part);
                    fx.Update(dir);
                    Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "grande")));
                }
                // At least one request must have asked for the bytes after the 100000 already
                // present.
                Assert.Contains("Range: bytes=100000-", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Erros_TerminamEmFailedComMensagem()
        {
            string dir = fx.NewFolder();
            // With no release folder, the server answers 404.
            fx.Release(false);
            Updater u = fx.Update(dir);
            Assert.True(u.Failed);
            Assert.Equal("Release não encontrada no GitHub. Avise o administrador.", u.Error);

            // An empty folder gives a release whose asset list is empty.
            fx.Release(true);
            Assert.Equal("A release não tem arquivos anexados.", fx.Update(dir).Error);

            // Stop closes the listener so connections are refused. Start in finally opens a new
            // listener on the same port for the tests that follow.
            fx.Server.Stop();
            try
            {
                Assert.Equal("Sem conexão com o servidor de atualização. Verifique sua internet.", fx.Update(dir).Error);
            }
            finally
            {
                fx.Server.Start();
            }
        }
    }
}

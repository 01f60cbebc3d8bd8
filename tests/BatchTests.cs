/*
 * Tests descompactaArquivos end to end on real folders. Each test uses Lotes to build a product
 * configuration and a batch file (a zip, or an encrypted .detr) in the source folder. It then
 * calls descompactaArquivos with a minimum file age and checks the destination, backup, ack,
 * rejected and return-marker folders. One test records log output in memory to check the order of
 * extraction. The last test runs WELMELIOThreadPool on its own and checks its thread limit and
 * WaitForIdle.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using WELMELIO.Threading;
using Xunit;

namespace BelvoRia.Tests
{
    public class BatchTests
    {
        [Fact]
        public void ZipIsExtractedInOrderIntoItsFolderWithBackupAndAck()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();
                FileInfo zip = lotes.Zip("lote1.zip", "z.ctl", "b.dat", "a.txt");
                MemoryAppender memoria = new MemoryAppender();
                // Configure adds the appender to the root logger. The finally block removes it, so
                // it stops collecting events once this test is done.
                BasicConfigurator.Configure(memoria);
                try
                {
                    // TimeSpan.Zero sets no minimum age, so the zip just written is processed at
                    // once.
                    BelvoRia.descompactaArquivos(zip, produto, TimeSpan.Zero);
                }
                finally
                {
                    ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(memoria);
                }

                // Only messages that contain "NiveisDir" are treated as extraction records, and
                // each is expected to hold " - name - ".
                string[] extraidos = memoria.GetEvents().Select(e => e.RenderedMessage).Where(m => m.Contains("NiveisDir")).ToArray();
                Assert.Equal(3, extraidos.Length);
                Assert.Contains(" - a.txt - ", extraidos[0]);
                Assert.Contains(" - b.dat - ", extraidos[1]);
                Assert.Contains(" - z.ctl - ", extraidos[2]);
                // Lotes.Zip writes each entry's own name as its content, so reading "b.dat" shows
                // that this entry was extracted into the folder named after the zip.
                Assert.Equal("b.dat", File.ReadAllText(Path.Combine(produto.DestinationPath, "lote1", "b.dat")));
                // The backup goes under a day folder named in the format yyyy-MM(MMM)-dd and gets
                // the name of the zip plus "_bkp.zip". MaintenanceTests builds the same folder
                // names.
                Assert.True(File.Exists(Path.Combine(produto.SPathBkp, DateTime.Now.ToString("yyyy-MM(MMM)-dd"), "lote1_bkp.zip")));
                Assert.True(File.Exists(Path.Combine(produto.SPathConfirmation, "lote1.ack")));
                Assert.False(File.Exists(zip.FullName));
            }
        }

        [Fact]
        public void WithoutStarUnlistedExtensionsAreLeftOut()
        {
            using (Lotes lotes = new Lotes())
            {
                // The order lists only txt and has no "*" item. The a.TXT entry is still expected
                // to be extracted, so the extension match ignores case.
                Product produto = lotes.Product("<item ordem=\"1\" extensao=\"txt\" />");
                FileInfo zip = lotes.Zip("lote2.zip", "a.TXT", "b.dat");

                BelvoRia.descompactaArquivos(zip, produto, TimeSpan.Zero);

                Assert.True(File.Exists(Path.Combine(produto.DestinationPath, "lote2", "a.TXT")));
                Assert.False(File.Exists(Path.Combine(produto.DestinationPath, "lote2", "b.dat")));
            }
        }

        [Fact]
        public void FileYoungerThanTheMinimumAgeIsLeftAlone()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();
                FileInfo zip = lotes.Zip("lote3.zip", "a.txt");

                // The zip was written moments ago, so it is younger than five minutes and must
                // stay untouched in place.
                BelvoRia.descompactaArquivos(zip, produto, TimeSpan.FromMinutes(5));

                Assert.True(File.Exists(zip.FullName));
                Assert.Empty(Directory.GetFileSystemEntries(produto.DestinationPath));
                Assert.Empty(Directory.GetFileSystemEntries(produto.SPathBkp));
            }
        }

        [Fact]
        public void DetrIsDecryptedAndExtractedIntoTheFolderNamedAfterTheBatch()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();
                FileInfo zip = lotes.Zip("zipdata.zip", "a.txt");
                string detr = Path.ChangeExtension(zip.FullName, ".detr");
                using (SHA256 sha = SHA256.Create())
                using (Aes aes = Aes.Create())
                {
                    // The key is SHA-256 of the same passphrase that Encryption.Decrypt uses.
                    // Aes.Create defaults to CBC with PKCS7 padding and makes a random IV.
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("BelvoRia-detr"));
                    byte[] cifrado = aes.CreateEncryptor().TransformFinalBlock(File.ReadAllBytes(zip.FullName), 0, (int)zip.Length);
                    // The IV is written first and the ciphertext after it, which is the layout
                    // Decrypt reads back.
                    File.WriteAllBytes(detr, aes.IV.Concat(cifrado).ToArray());
                }
                // Deleting the zip leaves only zipdata.detr. Its base name then gives the
                // "zipdata" folder and the ack name.
                zip.Delete();

                BelvoRia.descompactaArquivos(new FileInfo(detr), produto, TimeSpan.Zero);

                Assert.Equal("a.txt", File.ReadAllText(Path.Combine(produto.DestinationPath, "zipdata", "a.txt")));
                Assert.True(File.Exists(Path.Combine(produto.SPathConfirmation, "zipdata.ack")));
                Assert.False(File.Exists(detr));
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(0, "dir/", "dir/a.txt")]
        [InlineData(0, "dir/a.txt")]
        [InlineData(1, "a.txt", "../x.txt")]
        public void BadZipIsRejectedWithItsRetMarkerAndNothingExtracted(int diretorios, params string[] entradas)
        {
            using (Lotes lotes = new Lotes())
            {
                // diretorios is written into the diretorios attribute of validaExtracao. The four
                // cases are an empty zip, a directory entry, a nested file and a "../x.txt" entry,
                // and each one must be rejected.
                Product produto = lotes.Product(diretorios: diretorios);
                FileInfo zip = lotes.Zip("ruim.zip", entradas);

                BelvoRia.descompactaArquivos(zip, produto, TimeSpan.Zero);

                Assert.True(File.Exists(Path.Combine(produto.RejectedPath, "ruim.zip")));
                // ArquivoRetorno ends with a path separator, so the return marker is that folder
                // plus "01_ruim.ret".
                Assert.True(File.Exists(produto.ArquivoRetorno + "01_ruim.ret"));
                Assert.False(File.Exists(zip.FullName));
                // An empty destination shows that no folder and no file was extracted, including
                // a.txt in the last case.
                Assert.Empty(Directory.GetFileSystemEntries(produto.DestinationPath));
            }
        }

        [Fact]
        public void RejectedZipWithoutItsOwnFolderLeavesTheDestinationFolderOfItsName()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();
                // With folder creation turned off, a destination folder named after the zip
                // already exists here and holds a file.
                produto.BCreateDir = false;
                string anterior = Path.Combine(produto.DestinationPath, "ruim", "a.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(anterior));
                File.WriteAllText(anterior, "a.txt");
                FileInfo zip = lotes.Zip("ruim.zip");

                BelvoRia.descompactaArquivos(zip, produto, TimeSpan.Zero);

                Assert.True(File.Exists(Path.Combine(produto.RejectedPath, "ruim.zip")));
                // The rejected empty zip must not delete the existing folder or its contents.
                Assert.True(File.Exists(anterior));
            }
        }

        [Fact]
        public void DetrThatDoesNotDecryptIsRejected()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();
                string detr = Path.Combine(produto.SourcePath, "ruim.detr");
                // This text takes 18 bytes in UTF-8, which is fewer than the 32 that Decrypt
                // needs. Decrypt therefore throws before any AES work, and the file must end up in
                // the rejected folder.
                File.WriteAllText(detr, "não criptografado");

                BelvoRia.descompactaArquivos(new FileInfo(detr), produto, TimeSpan.Zero);

                Assert.True(File.Exists(Path.Combine(produto.RejectedPath, "ruim.detr")));
                Assert.False(File.Exists(detr));
            }
        }

        [Fact]
        public void PoolRunsNoMoreThanItsThreadsAndWaitsForEveryItem()
        {
            // The pool has a 1000 ms idle timeout, at most 2 threads and at least 1. The first two
            // enqueues each find more items than idle threads, so they start the two workers, and
            // later enqueues hit the cap.
            WELMELIOThreadPool pool = new WELMELIOThreadPool(1000, 2, 1);
            object sync = new object();
            int rodando = 0, maximo = 0, feitos = 0;
            for (int i = 0; i < 10; i++)
            {
                pool.QueueWorkItem(estado =>
                {
                    lock (sync)
                    {
                        // maximo records the largest number of items seen running at the same
                        // time.
                        maximo = Math.Max(maximo, ++rodando);
                    }
                    Thread.Sleep(20);
                    lock (sync)
                    {
                        rodando--;
                        // feitos is counted before the throw, so the failing item 0 still counts
                        // toward the 10.
                        feitos++;
                    }
                    if ((int)estado == 0)
                    {
                        // The worker swallows this exception and still decrements pending in its
                        // finally block, so WaitForIdle returns.
                        throw new InvalidOperationException();
                    }
                    return null;
                }, i);
            }

            pool.WaitForIdle();

            Assert.Equal(10, feitos);
            Assert.Equal(2, maximo);
        }
    }
}

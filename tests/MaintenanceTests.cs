/*
 * Tests the three cleanup routines: Utils.cleanUpTmp, Utils.cleanUpBkp and
 * LogFileCleanupTask.CleanUp. Each test backdates file or folder names and times around a limit,
 * runs the cleanup, and asserts which entries remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using Xunit;

namespace BelvoRia.Tests
{
    public class MaintenanceTests
    {
        [Fact]
        public void TmpCleanupDeletesOnlyTmpFilesOlderThanFiveMinutes()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();
                string velho = Path.Combine(produto.DestinationPath, "velho.tmp");
                string novo = Path.Combine(produto.DestinationPath, "novo.tmp");
                string outro = Path.Combine(produto.DestinationPath, "velho.txt");
                foreach (string arquivo in new[] { velho, novo, outro })
                {
                    File.WriteAllText(arquivo, string.Empty);
                    // novo.tmp is set 4 minutes back and the other files 6 minutes back. Against
                    // the five-minute limit, only velho.tmp should be deleted, and velho.txt shows
                    // that the .tmp filter holds.
                    File.SetLastWriteTime(arquivo, DateTime.Now.AddMinutes(arquivo == novo ? -4 : -6));
                }

                Utils.cleanUpTmp(new List<Product> { produto });

                Assert.False(File.Exists(velho));
                Assert.True(File.Exists(novo));
                Assert.True(File.Exists(outro));
            }
        }

        [Fact]
        public void BackupCleanupDeletesDayFoldersOlderThanTheLimit()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();
                // These are day folders from 5, 3 and 1 days ago, named in the same
                // yyyy-MM(MMM)-dd format that backups are written under.
                string[] dias = new[] { -5, -3, -1 }.Select(d => Path.Combine(produto.SPathBkp, DateTime.Now.AddDays(d).ToString("yyyy-MM(MMM)-dd"))).ToArray();
                foreach (string dia in dias)
                {
                    Directory.CreateDirectory(dia);
                    File.WriteAllText(Path.Combine(dia, "lote_bkp.zip"), string.Empty);
                }
                string outra = Path.Combine(produto.SPathBkp, "outra");
                Directory.CreateDirectory(outra);

                // With the limit at today minus 3 days, only the folder from 5 days ago goes. The
                // folder dated on the limit day stays, and so does "outra", whose name is not a
                // date.
                Utils.cleanUpBkp(produto.Name, DateTime.Now.Date.AddDays(-3), produto.SPathBkp);

                Assert.False(Directory.Exists(dias[0]));
                Assert.True(Directory.Exists(dias[1]));
                Assert.True(Directory.Exists(dias[2]));
                Assert.True(Directory.Exists(outra));
            }
        }

        [Fact]
        public void LogCleanupDeletesOldLogsAndKeepsTheCurrentOne()
        {
            new BelvoRia();
            // Single fails the test unless the BelvoRia constructor leaves exactly one
            // FileAppender in log4net's repository.
            string atual = LogManager.GetRepository().GetAppenders().OfType<FileAppender>().Single().File;
            // Both files match the pattern CleanUp searches for, which is the current file's name
            // followed by "*".
            string antigo = atual + ".antigo";
            string ontem = atual + ".ontem";
            File.WriteAllText(antigo, string.Empty);
            File.WriteAllText(ontem, string.Empty);
            File.SetLastWriteTime(antigo, DateTime.Now.AddDays(-5));
            // The current log is also backdated, to show that CleanUp keeps it by its full path
            // and not by its age.
            File.SetLastWriteTime(atual, DateTime.Now.AddDays(-5));
            File.SetLastWriteTime(ontem, DateTime.Now.AddDays(-1));

            // With the cutoff at 2 days ago, antigo (5 days old) is deleted and ontem (1 day old)
            // stays.
            new LogFileCleanupTask().CleanUp(DateTime.Now.AddDays(-2));

            Assert.False(File.Exists(antigo));
            Assert.True(File.Exists(atual));
            Assert.True(File.Exists(ontem));
            // ontem sits beside the service log and not under a Lotes root, so it has to be
            // removed by hand.
            File.Delete(ontem);
        }
    }
}

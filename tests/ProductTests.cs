/*
 * Tests how readXmlConfiguration fills Product fields and creates the product's folders. It also
 * checks that an unknown processing extension gives a null list, and that
 * Utils.deleteRejectedFiles removes each configured extension only from its own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BelvoRia.Tests
{
    public class ProductTests
    {
        [Fact]
        public void ValidXmlGivesTheProductWithItsListsAndCreatesItsFolders()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();

                Assert.Equal("teste", produto.Name);
                Assert.Equal(lotes.Dir("origem"), produto.SourcePath);
                Assert.Equal(2, produto.QtdeThreads);
                Assert.Equal(3, produto.QtdeDiasBkp);
                // tempoDescanso tempo="1" is read as seconds.
                Assert.Equal(TimeSpan.FromSeconds(1), produto.ExecutionTime);
                // The hierarchy is sorted by ordem, so "*" (2) comes before ctl (3) even though
                // the XML lists ctl first.
                Assert.Equal(new[] { "txt", "*", "ctl" }, produto.ExtractionHierarchy.Select(e => e.FileExtension));
                Assert.Equal(new Dictionary<string, int> { { "txt", 1 }, { "*", 2 }, { "ctl", 3 } }, produto.DctOrdemExtr);
                // The XML says local "DESTINO", and it is expected back in lower case.
                Assert.Equal(new[] { "origem tmp", "destino log" }, produto.ItensToDelete.Select(i => i.Local + " " + i.FileExtension));
                Assert.Equal(new[] { "zip", "detr" }, produto.LstFileFilters.Select(f => f.fileExtension));
                Assert.All(new[] { "origem", "destino", "rejeitados", "retorno", "backup" }, pasta => Assert.True(Directory.Exists(lotes.Dir(pasta))));

                // With the ArquivoRetorno element removed, the value is expected to be an empty
                // string, not null.
                File.WriteAllText(lotes.Dir("produtos.xml"), Regex.Replace(lotes.Xml(), "<ArquivoRetorno [^>]*>", string.Empty));
                Assert.Equal(string.Empty, Utils.readXmlConfiguration(lotes.Dir("produtos.xml"))[0].ArquivoRetorno);
            }
        }

        [Fact]
        public void XmlWithAnUnknownBatchTypeGivesNoProducts()
        {
            using (Lotes lotes = new Lotes())
            {
                Directory.CreateDirectory(lotes.Root);
                File.WriteAllText(lotes.Dir("produtos.xml"), lotes.Xml(filtro: "rar"));

                // A single unknown extension ("rar" in place of detr) makes the whole result null,
                // not an empty list.
                Assert.Null(Utils.readXmlConfiguration(lotes.Dir("produtos.xml")));
            }
        }

        [Fact]
        public void ConfiguredFileTypesAreDeletedFromTheirOwnFolderOnly()
        {
            using (Lotes lotes = new Lotes())
            {
                Product produto = lotes.Product();
                string[] apagar = { Path.Combine(produto.SourcePath, "a.tmp"), Path.Combine(produto.DestinationPath, "b.log") };
                // A .log file in the source folder, a .tmp file in the destination folder and a
                // .zip anywhere must all stay. Each rule applies only to the folder that names it.
                string[] manter = { Path.Combine(produto.SourcePath, "a.log"), Path.Combine(produto.SourcePath, "c.zip"), Path.Combine(produto.DestinationPath, "b.tmp") };
                foreach (string arquivo in apagar.Concat(manter))
                {
                    File.WriteAllText(arquivo, string.Empty);
                }

                Utils.deleteRejectedFiles(produto);

                Assert.All(apagar, arquivo => Assert.False(File.Exists(arquivo)));
                Assert.All(manter, arquivo => Assert.True(File.Exists(arquivo)));
            }
        }
    }
}

/*
 * Builds a throwaway product for tests. Each instance gets its own temporary root, writes a
 * products XML whose paths point at subfolders of that root, and parses it with
 * Utils.readXmlConfiguration. It also writes zips into the source folder. Dispose deletes the
 * whole tree. With test parallelization turned off, tests that touch log4net's global repository
 * or the configured xml path run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoRia.Tests
{
    /// <summary>
    /// A temporary folder holding one product's folders, configured through its products XML.
    /// </summary>
    internal sealed class Lotes : IDisposable
    {
        /// <summary>
        /// The items are written out of sequence (1, 3, 2). ProductTests expects them back sorted
        /// by ordem as txt, *, ctl.
        /// </summary>
        public const string TodosPorUltimo = "<item ordem=\"1\" extensao=\"txt\" /><item ordem=\"3\" extensao=\"ctl\" /><item ordem=\"2\" extensao=\"*\" />";

        /// <summary>
        /// The "N" GUID format gives 32 hex digits with no dashes, so every instance has its own
        /// folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "belvoria-" + Guid.NewGuid().ToString("N"));

        public string Dir(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>
        /// filtro becomes the second processarArquivos extension. ProductTests passes "rar" in
        /// place of detr to get a null result. The ArquivoRetorno path ends with a separator so
        /// tests can append a file name to it directly.
        /// </summary>
        public string Xml(string ordem = TodosPorUltimo, int diretorios = 1, string filtro = "detr")
        {
            return "<produtos><produto nome=\"teste\">"
                + "<pathOrigem path=\"" + Dir("origem") + "\" /><pathDestino path=\"" + Dir("destino") + "\" />"
                + "<pathRejeitados path=\"" + Dir("rejeitados") + "\" /><ArquivoRetorno path=\"" + Dir("retorno") + Path.DirectorySeparatorChar + "\" />"
                + "<threads qtde=\"2\" /><diretorios criarParaDescompactar=\"true\" /><validaExtracao habilitado=\"true\" diretorios=\"" + diretorios + "\" />"
                + "<backupArquivos habilitado=\"true\" pathBkp=\"" + Dir("backup") + "\" qtdeDiasBackup=\"3\" />"
                + "<enviarConfirmacao habilitado=\"true\" pathAck=\"" + Dir("ack") + "\" /><tempoDescanso tempo=\"1\" />"
                + "<ordemExtracao>" + ordem + "</ordemExtracao>"
                + "<apagarArquivos><item local=\"origem\" extensao=\"tmp\" /><item local=\"DESTINO\" extensao=\"log\" /></apagarArquivos>"
                + "<processarArquivos><item extensao=\"zip\" /><item extensao=\"" + filtro + "\" /></processarArquivos>"
                + "</produto></produtos>";
        }

        public Product Product(string ordem = TodosPorUltimo, int diretorios = 1)
        {
            // The root must exist before File.WriteAllText, which does not create folders. The
            // product folders are then created by readXmlConfiguration, as ProductTests asserts.
            Directory.CreateDirectory(Root);
            File.WriteAllText(Dir("produtos.xml"), Xml(ordem, diretorios));
            return Utils.readXmlConfiguration(Dir("produtos.xml"))[0];
        }

        /// <summary>
        /// Writes a zip into the source folder, each entry holding its own name; names are kept
        /// as given, "../x" and "dir/" included.
        /// </summary>
        public FileInfo Zip(string name, params string[] entries)
        {
            // The source folder exists only after Product, or after a test creates it itself, as
            // ServiceTests does.
            string path = Path.Combine(Dir("origem"), name);
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    {
                        // Directory entries such as "dir/" get empty content. Every other entry
                        // holds its own name, which tests read back after extraction.
                        writer.Write(entry.EndsWith("/") ? string.Empty : entry);
                    }
                }
            }
            return new FileInfo(path);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}

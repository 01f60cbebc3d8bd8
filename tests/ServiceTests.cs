/*
 * Runs the service through a subclass that reaches its protected OnStart and OnStop. The products
 * XML is written to the path set in appSettings "xmlPath", and the test polls until a zip is
 * extracted. It then checks that stopping ends the product's thread, and that the installer uses
 * the service's name.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace BelvoRia.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// OnStart and OnStop are protected, so this subclass exposes them to the tests.
        /// </summary>
        private class Servico : BelvoRia
        {
            public void Iniciar()
            {
                OnStart(new string[0]);
            }

            public void Parar()
            {
                OnStop();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void StartedServiceUnpacksAZipAndStopEndsTheProductThread(int vezesNoXml)
        {
            using (Lotes lotes = new Lotes())
            {
                Directory.CreateDirectory(lotes.Dir("origem"));
                string xml = lotes.Xml();
                int inicio = xml.IndexOf("<produto ");
                string produto = xml.Substring(inicio, xml.IndexOf("</produtos>") - inicio);
                // The product element is repeated vezesNoXml times. With 2, the name "teste"
                // appears twice, and a single thread keyed "teste" must still exist.
                File.WriteAllText(ConfigurationManager.AppSettings["xmlPath"], xml.Replace(produto, string.Concat(Enumerable.Repeat(produto, vezesNoXml))));
                lotes.Zip("lote.zip", "a.txt");
                string extraido = Path.Combine(lotes.Dir("destino"), "lote", "a.txt");

                Servico servico = new Servico();
                servico.Iniciar();
                // This polls for at most 60 × 500 ms, that is 30 seconds.
                for (int i = 0; i < 60 && !File.Exists(extraido); i++)
                {
                    Thread.Sleep(500);
                }
                servico.Parar();

                FieldInfo threads = typeof(BelvoRia).GetField("dctThreads", BindingFlags.NonPublic | BindingFlags.Instance);
                // dctThreads is private and is read by reflection. Join returns false if the
                // "teste" thread has not ended within 20 seconds of OnStop.
                Assert.True(((Dictionary<string, Thread>)threads.GetValue(servico))["teste"].Join(TimeSpan.FromSeconds(20)));
                Assert.Equal("a.txt", File.ReadAllText(extraido));
            }
        }

        [Fact]
        public void InstallerRegistersTheServiceUnderItsOwnName()
        {
            ServiceInstaller instalador = new BelvoRia_Installer().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new BelvoRia().ServiceName, instalador.ServiceName);
        }
    }
}

/*
 * Runs as a Windows service that watches each configured product's source folder and unpacks the
 * batches found there. OnStart reads settings and the product list, then process starts one
 * long-lived thread per product, keyed by product name in dctThreads. Each thread scans its folder
 * in a loop and hands files in groups to a worker pool, which calls descompactaArquivos once per
 * file. A one-shot timer fires three minutes after the previous check ends; it restarts ended
 * product threads and runs the daily temporary-file, backup and log cleanups. OnStop only clears
 * bContinua, which the loops read in order to wind down.
 */
namespace BelvoRia
{
    using WELMELIO.Threading;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Threading;
    using log4net;
    using log4net.Config;
    using log4net.Repository.Hierarchy;

    public class BelvoRia : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private static readonly ILog logger = LogManager.GetLogger("BelvoRia");
        /// <summary>
        /// Assembly name, given to log4net as the LogFileName property in the constructor.
        /// </summary>
        private static string name = Assembly.GetExecutingAssembly().GetName().Name;
        private static string logPath = string.Empty;        
        /// <summary>
        /// Days of logs kept. A missing key reads as 0 through Convert, which puts the cleanup
        /// cutoff at the current moment.
        /// </summary>
        private int qtdeDiasLog = Convert.ToInt16(ConfigurationManager.AppSettings["qtdeDiasLog"]);
        /// <summary>
        /// Set to false only by OnStop and set to true again by OnStart. The product loops, the
        /// group loop and thread recreation all stop on false.
        /// </summary>
        private bool bContinua = true;
        /// <summary>
        /// Date of the last log cleanup. Convert.ToDateTime(null) gives DateTime.MinValue, whose
        /// date never matches today, so the first check runs the cleanup. dataVerifBkps and
        /// dataVerifTmps work the same way for backups and temporary files.
        /// </summary>
        private DateTime dataVerifLogs = Convert.ToDateTime(null);
        private DateTime dataVerifBkps = Convert.ToDateTime(null);
        /// <summary>
        /// Number of files handed to the pool per group in processProduct. A value of 0, which is
        /// also what a missing key gives, makes every group empty, so nothing is ever queued.
        /// </summary>
        private int qtdeDistribuir;
        private string xmlPath;
        /// <summary>
        /// Maps each product name to its processing thread. process fills it, and verificaThreads
        /// replaces entries whose thread has ended.
        /// </summary>
        private Dictionary<string, Thread> dctThreads = new Dictionary<string, System.Threading.Thread>();
        public List<Product> products;
        /// <summary>
        /// Delay before each check: three minutes, counted from when the previous check finished.
        /// </summary>
        private TimeSpan TempoEsperaVerif = new TimeSpan(0, 3, 0);
        private System.Threading.Timer timer;
        private DateTime dataVerifTmps = Convert.ToDateTime(null);
        /// <summary>
        /// Daily window, as offsets from midnight, in which temporary-file and backup cleanup may
        /// run. Both ends are set by loadTimeSpanCleanUpTmp.
        /// </summary>
        private TimeSpan timeStartCleanUpTmp;
        private TimeSpan timeFinalCleanUpTmp;

        /// <summary>
        /// Minimum age a file must reach before descompactaArquivos handles it. processProduct also
        /// sleeps this plus one second, 6 s, after a pass that found files.
        /// </summary>
        public TimeSpan tempoMin = new TimeSpan(0, 0, 5);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "BelvoRia";
        }

        #endregion

        /// <summary>
        /// Configures log4net and deletes old logs before the service starts. A missing log folder
        /// is only reported to the event log, and construction goes on.
        /// </summary>
        public BelvoRia()
        {
            InitializeComponent();
            try
            {
                logPath = ConfigurationManager.AppSettings["logAplicacao"];
                if (!Directory.Exists(logPath))
                {
                    Utils.writeEventViewerError("Caminho definido para geração do log do serviço não existe: " + logPath);
                }

                // These properties are set before XmlConfigurator.Configure so that a
                // configuration referring to them already sees the assembly name and the log
                // folder.
                log4net.ThreadContext.Properties["LogFileName"] = name;
                log4net.ThreadContext.Properties["MainLogPath"] = logPath;

                XmlConfigurator.Configure();

                // The cutoff passed to CleanUp keeps the time of day: with qtdeDiasLog 30 it is
                // exactly 30 days before this moment.
                DateTime dataAntiga = DateTime.Now.AddDays(-qtdeDiasLog);
                LogFileCleanupTask cleanUpLog = new LogFileCleanupTask();
                cleanUpLog.CleanUp(dataAntiga);
            }
            catch (Exception e)
            {
                // Every exception in the block lands here, not only an unreadable setting, so a
                // failing log cleanup also leads to Stop.
                Utils.writeEventViewerError("Não foi possível ler o caminho do log da aplicação no arquivo de configuração. Erro: " + e.Message);
                this.Stop();
                return;
            }
        }

        /// <summary>
        /// Reads the settings, loads the products and starts processing. A configuration or format
        /// error is logged and rethrown, which makes the start itself fail, while a null product
        /// list stops the service instead.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            logger.Info("-------------------------------------------SERVIÇO INICIADO-------------------------------------------");
            bContinua = true;

            try
            {
                xmlPath = ConfigurationManager.AppSettings["xmlPath"];
                // Convert.ToUInt16 turns a missing key into 0 and a non-numeric value into the
                // FormatException caught below.
                qtdeDistribuir = Convert.ToUInt16(ConfigurationManager.AppSettings["qtdeDistribuir"]);
                // loadTimeSpanCleanUpTmp catches its own errors and falls back to default times,
                // so it never reaches these catches.
                loadTimeSpanCleanUpTmp();
            }
            catch (ConfigurationErrorsException e)
            {
                logger.Error("Erro ao ler caminho do XML de configuração de produtos: " + e.Message);
                throw new Exception("Erro ao ler caminho do XML de configuração de produtos: " + e.Message);
            }
            catch (FormatException e)
            {
                logger.Error("Erro ao converter tempo de execução do serviço no arquivo de configuração: " + e.Message);
                throw new Exception("Erro ao converter tempo de execução do serviço no arquivo de configuração: " + e.Message);
            }

            products = Utils.readXmlConfiguration(xmlPath);
            if (products == null)
            {
                logger.Info("A configuração dos produtos não foi carregada.");
                this.Stop();
                return;
            }
            else process();
        }

        /// <summary>
        /// Returns at once. Product threads read bContinua only between passes or groups, so work
        /// already queued in a pool still runs. The check timer keeps firing, but with bContinua
        /// false verificaThreads recreates no threads.
        /// </summary>
        protected override void OnStop()
        {
            bContinua = false;
            logger.Info("Serviço parado.");
        }        

        private void timerVerif()
        {
            // An infinite period makes the timer fire only once; the callback schedules the next
            // run itself.
            timer = new System.Threading.Timer(new TimerCallback(onElapsedTime), null, TempoEsperaVerif, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Runs the four checks in order on the timer's thread, then arms the next one-shot timer
        /// from a new thread. The next check therefore comes three minutes after this one finishes,
        /// and checks scheduled this way do not overlap.
        /// </summary>
        private void onElapsedTime(object source)
        {            
            verificaThreads();
            manutTmp();
            manutBkp();
            manutLogs();            

            Thread t = new Thread(new ThreadStart(timerVerif));
            t.Start();
        }

        /// <summary>
        /// Collects the names of ended threads first and changes dctThreads only afterwards,
        /// because removing entries while enumerating a Dictionary throws. Each collected name
        /// loses its entry and gets a new thread running processProduct with the product of that
        /// name.
        /// </summary>
        private void verificaThreads()
        {
            try
            {
                List<string> aRecriar = new List<string>();
                foreach (KeyValuePair<string, Thread> dct in dctThreads)
                {
                    
                    try
                    {
                        logger.Debug("Thread.isAlive = " + dct.Value.IsAlive.ToString() + "(" + dct.Key + ")");
                        if (!dct.Value.IsAlive )
                        {
                            logger.Info("(" + dct.Key + ") - Thread.IsAlive = false. A Thread não está em funcionamento e será substituída. ThreadId: " + dct.Value.ManagedThreadId.ToString());                            
                            if (bContinua)
                            {
                                aRecriar.Add(dct.Key);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("Erro ao verificar o status de execução da thread. A thread será substituída. Erro: " + e.Message);
                        if (bContinua)
                        {
                            aRecriar.Add(dct.Key);
                        }
                    }
                }

                foreach (string nomeProduto in aRecriar)
                {
                    try
                    {
                        dctThreads.Remove(nomeProduto);
                        IEnumerable<Product> queryP = from Product produto in products
                                                      where produto.Name == nomeProduto
                                                      select produto;

                        // ElementAt(0) throws when no product has that name. The catch below logs
                        // it, and because the entry was already removed, that name is not checked
                        // again.
                        Product p = queryP.ElementAt(0);

                        Thread t = new Thread(processProduct);
                        t.Start(p);
                        dctThreads.Add(nomeProduto, t);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Não foi possível criar novamente a thread de processamento para o produto " + nomeProduto + ". Erro: " + e.Message);
                    }                    
                }
            }
            catch (Exception exc)
            {
                logger.Error("Erro no processo de verificação de threads. Erro: " + exc.Message);
            }
        }

        /// <summary>
        /// Runs Utils.cleanUpTmp at most once a day, at the first check strictly between the start
        /// and end times. dataVerifTmps is set only inside the window, so a check before the window
        /// leaves the day open. With a window of 02:00 to 05:00, a check at 01:58 does nothing and
        /// the one about three minutes later runs the cleanup. An end not later than the start
        /// gives an empty window, and a window shorter than the three-minute gap can be missed.
        /// </summary>
        private void manutTmp()
        {
            try
            {
                if (dataVerifTmps.Date != DateTime.Now.Date)
                {

                    DateTime dtStartTime = DateTime.Now.Date.Add(timeStartCleanUpTmp);
                    DateTime dtFinalTime = DateTime.Now.Date.Add(timeFinalCleanUpTmp);                    

                    if (DateTime.Now > dtStartTime && DateTime.Now < dtFinalTime)
                    {
                        dataVerifTmps = DateTime.Now.Date;
                        logger.Info("Executando CleanUp Temporários");
                        Utils.cleanUpTmp(products);
                        logger.Info("Fim CleanUp Temporários");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Erro na rotina de manutenção referente aos arquivos temporários. Erro: " + e.Message);
            }
        }

        /// <summary>
        /// Uses the same window as manutTmp but keeps its own date. Only products with backup
        /// enabled are cleaned. The cutoff is midnight today minus QtdeDiasBkp days: with 7, a run
        /// at 03:00 uses midnight seven days earlier. An exception for one product skips the
        /// products after it until the next day, because dataVerifBkps is already set.
        /// </summary>
        private void manutBkp()
        {
            try
            {
                if (dataVerifBkps.Date != DateTime.Now.Date)
                {

                    DateTime dtStartTime = DateTime.Now.Date.Add(timeStartCleanUpTmp);
                    DateTime dtFinalTime = DateTime.Now.Date.Add(timeFinalCleanUpTmp);
                    

                    if (DateTime.Now > dtStartTime && DateTime.Now < dtFinalTime)
                    {
                        dataVerifBkps = DateTime.Now.Date;
                        foreach (Product currProduct in products)
                        {
                            if (currProduct.BEnabledBkp)
                            {
                                DateTime dataAntiga = DateTime.Now.Date.AddDays(-currProduct.QtdeDiasBkp);
                                logger.Info("(" + currProduct.Name + ") Executando CleanUp Backups.");
                                Utils.cleanUpBkp(currProduct.Name, dataAntiga, currProduct.SPathBkp);
                                logger.Info("(" + currProduct.Name + ") Fim CleanUp Backups.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Erro na rotina de manutenção referente aos Backups. Erro: " + e.Message);
            }
        }

        /// <summary>
        /// Runs at the first check of each day, with no time window. The day is marked before
        /// cleaning, so a failing cleanup is not retried until the next day.
        /// </summary>
        private void manutLogs()
        {
            try
            {
                if (dataVerifLogs.Date != DateTime.Now.Date)
                {
                    dataVerifLogs = DateTime.Now.Date;
                    DateTime dataAntiga = DateTime.Now.AddDays(-qtdeDiasLog);                    
                    LogFileCleanupTask cleanUpLog = new LogFileCleanupTask();
                    logger.Info("Executando CleanUp Logs");
                    cleanUpLog.CleanUp(dataAntiga);
                    logger.Info("Fim CleanUp Logs");
                }
            }
            catch (Exception e)
            {
                logger.Error("Erro na rotina de manutenção referente aos logs. Erro: " + e.Message);
            }
        }


        /// <summary>
        /// Parses "horaInicioLimpeza" and "horaFimLimpeza" as hours and minutes split on ':', so
        /// "2:30" gives 02:30. Any parts after the minutes are ignored. A missing key, a value
        /// without ':' or a non-numeric part falls back to 02:00 for the start and 05:00 for the
        /// end. Each value falls back on its own, so one bad value does not reset the other.
        /// </summary>
        private void loadTimeSpanCleanUpTmp()
        {
            try
            {
                string[] aStartTime = ConfigurationManager.AppSettings["horaInicioLimpeza"].Split(new char[] { ':' });
                int horaStart = Convert.ToInt16(aStartTime[0]);
                int minutosStart = Convert.ToInt16(aStartTime[1]);
                this.timeStartCleanUpTmp = new TimeSpan(horaStart, minutosStart, 0);
            }
            catch (Exception e)
            {
                logger.Error("Erro ao carregar horário de início de limpeza dos arquivos \".tmp\". O horário padrão será assumido como 02:00am. Erro: " + e.Message);
                this.timeStartCleanUpTmp = new TimeSpan(2, 0, 0);
            }

            try
            {
                string[] aFinalTime = ConfigurationManager.AppSettings["horaFimLimpeza"].Split(new char[] { ':' });
                int horaFinal = Convert.ToInt16(aFinalTime[0]);
                int minutosFinal = Convert.ToInt16(aFinalTime[1]);
                this.timeFinalCleanUpTmp = new TimeSpan(horaFinal, minutosFinal, 0);
            }
            catch (Exception e)
            {
                logger.Error("Erro ao carregar horário de limite final de limpeza dos arquivos \".tmp\". O horário padrão será assumido como 05:00am. Erro: " + e.Message);
                this.timeFinalCleanUpTmp = new TimeSpan(5, 0, 0);
            }
        }

        /// <summary>
        /// On an error it calls itself again; a product whose name is already in dctThreads is
        /// skipped, so neither that attempt nor a repeated name starts a second thread for it.
        /// </summary>
        private void process()
        {
            // Any previous timer is disposed before threads start. timerVerif in the finally block
            // arms a fresh one, three minutes out, however the loop ends.
            if (timer != null)
            {
                timer.Dispose(); //faz a parada do temporizador
            }        

            try
            {
                Thread t;
                foreach (Product currentProduct in products)
                {
                    if (dctThreads.ContainsKey(currentProduct.Name))
                    {
                        logger.Error("(" + currentProduct.Name + ") Já existe uma thread de processamento para este produto; ele não será iniciado novamente.");
                        continue;
                    }
                    // Because the entry is added before Start, a product whose thread failed to
                    // start still holds its name. verificaThreads later sees that thread as not
                    // alive and replaces it.
                    t = new Thread(processProduct);
                    dctThreads.Add(currentProduct.Name, t);
                    t.Start(currentProduct);
                }
            }
            catch (Exception e)
            {
                logger.Error("Erro na execução do processo: " + e.Message);
                process();
            }
            finally
            {
                timerVerif();
            }
            
        }

        /// <summary>
        /// Body of one product's thread. It loops while bContinua; each pass lists the matching
        /// files in SourcePath and feeds them to a per-product pool in groups of qtdeDistribuir.
        /// Exceptions inside a pass are logged and the loop goes on. An IOException from outside
        /// the loop ends the thread, after which verificaThreads starts a new one if the service is
        /// still running.
        /// </summary>
        private void processProduct(Object objProduto)
        {
            Product product = objProduto as Product;
            logger.Info("(" + product.Name + ") Iniciando processamento para o produto.");

            try
            {
                int qtdeThreads = product.QtdeThreads;
                WELMELIOThreadPool welmelioThreadPool = new WELMELIOThreadPool(1000, qtdeThreads, 1);

                while (bContinua)
                {
                    try
                    {
                        
                        if (Directory.Exists(product.SourcePath))
                        {                            
                            List<FileInfo> allFiles = new List<FileInfo>();
                            
                            // Each filter adds the files for its own pattern: filters zip and detr
                            // list "*.zip" and then "*.detr". A product with no filters never
                            // finds files and always sleeps ExecutionTime.
                            foreach (FileFilter fFilter in product.LstFileFilters)
                            {
                                var di = new DirectoryInfo(product.SourcePath);
                                var resFiles = di.GetFiles("*." + fFilter.fileExtension);
                                allFiles.AddRange(resFiles);                                
                            }

                            if (allFiles.Count > 0)
                            {
                                int indArr = 0;
                                int totalArqs = allFiles.Count;
                                logger.Info("(" + product.Name + ") - " + totalArqs + " arquivo(s) encontrado(s) para processamento.");

                                while (allFiles.Count > indArr)
                                {
                                    // Size of the next group: qtdeDistribuir, or whatever remains
                                    // at the end. With 25 files and qtdeDistribuir 10, the groups
                                    // are 10, 10 and 5, starting at indArr 0, 10 and 20. indArr
                                    // then equals 25 and the loop ends.
                                    int qtdeDistr = ((indArr + qtdeDistribuir) > allFiles.Count) ? (allFiles.Count - indArr) : qtdeDistribuir;
                                    if (qtdeDistr > 0)
                                    {
                                        List<FileInfo> lstProcess = allFiles.GetRange(indArr, qtdeDistr);
                                        indArr += qtdeDistr;                                        
                                        // Stopping is checked between groups. Returning here skips
                                        // the final log line and leaves the remaining groups
                                        // unqueued.
                                        if (!bContinua)
                                            return;

                                        for (int i = 0; i < qtdeDistr; i++)
                                        {
                                            object[] objsContext = new object[] { lstProcess[i], product };
                                            welmelioThreadPool.QueueWorkItem(new WorkItemCallback(this.callDescompactar), objsContext);
                                        }

                                        // The next group is queued only after WaitForIdle returns.
                                        welmelioThreadPool.WaitForIdle();
                                    }
                                    else
                                    {
                                        logger.Info("(" + product.Name + ") Todos os arquivos já foram distribuidos");
                                        break;
                                    }
                                }

                                // After a pass that found files, the thread sleeps 6 s, so files
                                // that were too young during this pass are old enough by the next
                                // one.
                                System.Threading.Thread.Sleep(tempoMin.Add(new TimeSpan(0, 0, 1)));
                            }
                            else
                            {
                                // Nothing was found, so the thread waits the product's
                                // ExecutionTime before listing again.
                                System.Threading.Thread.Sleep(product.ExecutionTime);
                            }                            
                        }
                        else
                        {
                            // The source folder is missing, so the thread retries every 5 seconds.
                            System.Threading.Thread.Sleep(new TimeSpan(0, 0, 5));
                        }
                        // Called after every pass, including when the source folder is missing.
                        Utils.deleteRejectedFiles(product);
                    }
                    catch (Exception ex)
                    {
                        string strLog = "(" + product.Name + ") Erro - processProduct - while: " + ex.Message + ". Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
                        logger.Error(strLog);
                    }                                
                }
            }
            catch (IOException ex)
            {
                string strLog = "(" + product.Name + ") Erro - processProduct: " + ex.Message + ". Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
                logger.Error(strLog);
            }

            logger.Error("(" + product.Name + ") Término do processamento do produto. Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
        }
        
        /// <summary>
        /// Pool callback. The context is the two-element array built in processProduct, file first
        /// and product second. The return value is always null.
        /// </summary>
        public object callDescompactar(object threadContext)
        {            
            FileInfo fInfo = (threadContext as object[])[0] as FileInfo;
            Product produto = (threadContext as object[])[1] as Product;           
            descompactaArquivos(fInfo, produto, tempoMin);            
            return null;
        }

        /// <summary>
        /// Handles one file. Once the file is old enough and free, it optionally backs it up, then
        /// decrypts a name containing ".detr" or unzips any other name, and finally deletes the
        /// source file. Early returns for a busy file or a failed backup leave the file in place
        /// for the next pass. On an exception, the catch decides what to do from the exception
        /// message first and the file name second, moving the file or its related zip to
        /// RejectedPath.
        /// </summary>
        public static void descompactaArquivos(FileInfo fInfo, Product produto, TimeSpan tempoMinProcess)
        {
            
            try
            {
                //Verifica se já se passaram os x min mínimos para começar a processar o arquivo
                TimeSpan ts = DateTime.Now - fInfo.CreationTime;
                // A creation time later than now also passes, so a file stamped ahead of the local
                // clock is not held back until that time arrives.
                if (ts > tempoMinProcess || DateTime.Now < fInfo.CreationTime)
                {
                    if (!Utils.livreParaUso(fInfo.FullName))
                    {                        
                        return;
                    }

                    if (produto.BEnabledBkp)
                    {
                        // A false result from the backup copy returns before unpacking and leaves
                        // the file where it is.
                        if (!Utils.copyToBkp(fInfo.FullName, produto.SPathBkp, produto.Name))
                        {
                            return;
                        }                        
                    }

                    // The test is Contains, not EndsWith, so any name with ".detr" anywhere in it
                    // goes to decryption.
                    if (fInfo.Name.Contains(".detr"))
                    {
                        Utils.descripto(fInfo, produto.DestinationPath, produto, System.Threading.Thread.CurrentThread.ManagedThreadId);
                    }
                    else
                    {
                        string dir = string.Empty;
                        if (produto.BCreateDir)
                        {
                            // The folder is named after the file without ".zip": "lote1.zip" gives
                            // DestinationPath\lote1. The Replace is case-sensitive, so "LOTE1.ZIP"
                            // keeps its full name. An existing folder of that name is deleted with
                            // its contents first.
                            dir = Path.Combine(produto.DestinationPath, fInfo.Name.Replace(".zip", string.Empty));
                            try
                            {
                                if (Directory.Exists(dir))
                                {
                                    Directory.Delete(dir, true);
                                }

                                Directory.CreateDirectory(dir);
                            }
                            catch (Exception e)
                            {
                                logger.Error("(" + produto.Name + ") Erro ao criar diretório para extração de arquivos. Dir:'" + dir + "'. Erro: " + e.Message);
                                // If the folder cannot be cleared or created, a timestamp in
                                // yyyy_MM_dd-HH_mm_ss_fff form is appended and creation is tried
                                // once more. A second failure leaves the file in the source
                                // folder.
                                dir = dir + "_" + DateTime.Now.ToString("yyyy_MM_dd-HH_mm_ss_fff");
                                logger.Info("Será criado o diretorio com o timestamp ao final do nome: " + dir);
                                
                                try
                                {
                                    Directory.CreateDirectory(dir);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("(" + produto.Name + ") Erro: " + ex.Message + ".");
                                    logger.Error("(" + produto.Name + ") Não possível criar um diretório para extração dos arquivos do zip " + fInfo.Name);
                                    logger.Info("(" + produto.Name + ") O arquivo '" + fInfo.FullName + "' permanecerá no diretório de origem.");
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Without BCreateDir, every archive extracts straight into
                            // DestinationPath.
                            dir = produto.DestinationPath;
                        }

                        Utils.unzipFileIonicDict(
                            new StreamReader(fInfo.FullName).BaseStream, fInfo, dir, produto,
                            System.Threading.Thread.CurrentThread.ManagedThreadId);

                        logger.Info("(" + produto.Name + ") Arquivo " + fInfo.Name + " descompactado. Thread ID: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                    }
                    // Reached only after the decrypt or unzip call returns. An exception from
                    // either skips the delete and goes to the catch.
                    Utils.deleteFile(fInfo.FullName);
                }
                else
                {
                    logger.Debug("(" + produto.Name + ") O arquivo não será processado agora, pois ainda não fazem " + tempoMinProcess.TotalSeconds.ToString() + " segundos que o arquivo está no diretório.");
                }
            }
            catch (Exception e)
            {
                logger.Error("(" + produto.Name + ") Não foi possível processar o arquivo '" + fInfo.FullName + "' . Msg Erro: " + e.Message + ". Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());

                // When the message contains Utils.sMsgErroDescripto, the file itself is moved to
                // the rejected folder.
                if (e.Message.Contains(Utils.sMsgErroDescripto))
                {
                    try
                    {                        
                        logger.Info("Movendo arquivo '" + fInfo.FullName + "' para diretório rejeitados.(" + produto.Name + "). Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());                        
                        Utils.moveToRejectedFolder(fInfo.FullName, produto.RejectedPath, produto.Name);                        
                    }
                    catch (Exception ex)
                    {
                        logger.Error("(" + produto.Name + ") Não foi possível mover o arquivo de:" + fInfo.FullName + ", para : " + produto.RejectedPath + ". Erro: " + ex.Message + ".Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                    }
                }
                else if (e.Message.Contains(Utils.sMsgApagaCripto))
                {
                    // This case is only logged; the file is neither moved nor deleted here.
                    logger.Error("(" + produto.Name + ") Não foi possível apagar o arquivo " + fInfo.FullName + " após a descompactação. Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                }
                else if (fInfo.FullName.Contains(".detr"))
                {
                    // For a ".detr" file, the item rejected is the same path, lowercased, with
                    // ".zip" in place of ".detr". The ".detr" file itself is not moved. The folder
                    // removed is DestinationPath plus the name without ".detr".
                    string strZip = fInfo.FullName.ToLower().Replace(".detr", ".zip");
                    if (File.Exists(strZip))
                    {
                        try
                        {
                            FileInfo fInfoOri = new FileInfo(strZip);
                            Utils.moveToRejectedFolder(fInfoOri.FullName, produto.RejectedPath, produto.Name);
                            if (produto.BCreateDir)
                            {
                                Utils.deleteDirectory(Path.Combine(produto.DestinationPath, fInfo.Name.Replace(".detr", string.Empty)));
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("(" + produto.Name + ") Não foi possível mover o arquivo de:" + strZip + ", para : " + produto.RejectedPath + ". Erro: " + ex.Message + ".Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                        }
                    }
                    else
                    {
                        logger.Error("(" + produto.Name + ") Não foi possível encontrar o arquivo " + strZip + " que deu erro ao descompactar para move-lo. Thread ID: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                    }

                }
                else
                {
                    try
                    {
                        logger.Info("(" + produto.Name + ") Movendo arquivo '" + fInfo.FullName + "' para diretório rejeitados. Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());                        
                        // Any other failure rejects the file itself and removes its extraction
                        // folder if one exists. A failed folder removal is logged on its own and
                        // does not undo the move.
                        Utils.moveToRejectedFolder(fInfo.FullName, produto.RejectedPath, produto.Name);

                        try
                        {
                            if (produto.BCreateDir && Directory.Exists(Path.Combine(produto.DestinationPath, fInfo.Name.Replace(".zip", string.Empty))))

                            {
                                Directory.Delete(Path.Combine(produto.DestinationPath, fInfo.Name.Replace(".zip", string.Empty)), true);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("(" + produto.Name + ") O arquivo '" + fInfo.Name + "' foi rejeitado, mas seu diretório não pode ser apagado. Erro: " + ex.Message);
                        }                        
                    }
                    catch (Exception ex)
                    {
                        logger.Error("(" + produto.Name + ") Não foi possível mover o arquivo de:" + fInfo.FullName + ", para : " + produto.RejectedPath + ". Erro: " + ex.Message + ".Thread Id: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                    }
                }
            }
        }
    }
}

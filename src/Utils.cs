/*
 * Reads a product configuration XML into Product objects and carries out the per-file work done
 * for each product. That work covers decrypting a file in memory, extracting its zip entries in a
 * configured extension order, and writing empty acknowledgement and return files. It also moves,
 * copies, deletes and cleans up files and folders. readXmlConfiguration runs first and yields the
 * Product settings the other methods read, such as the destination, validation, backup and
 * confirmation options. descripto decrypts a file and hands the bytes to unzipFileIonicDict, which
 * checks every entry before extracting any and then calls sendConfirmation. Backup folders are
 * named by date in copyToBkp and read back through sToDate in cleanUpBkp, so those two formats
 * must stay in step.
 */
using Ionic.Zip;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Threading;
using Security;
using System.Configuration.Install;
using System.Globalization;

namespace BelvoRia
{
    class Utils
    {
        /// <summary>
        /// One named logger shared by every method; messages put the product name in parentheses
        /// first, and extraction messages add the managed thread id, so lines from several products
        /// and threads can be told apart.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("BelvoRia");

        /// <summary>
        /// Prefix of the exception message descripto throws when decryption fails; the original
        /// exception's message is appended after it.
        /// </summary>
        public static string sMsgErroDescripto = "Erro ao descriptografar arquivo";
        public static string sMsgApagaCripto = "Erro ao apagar arquivo criptografado";
        /// <summary>
        /// Fragments of the framework's Portuguese and English messages for a file held by another
        /// process; livreParaUso looks for either one in an exception message to tell a locked file
        /// from other errors.
        /// </summary>
        public static string sMsgSendoUsado = "sendo usado por outro processo";
        public static string sMsgBeingUsed = "being used by another process";


        /// <summary>
        /// "Recebe o caminho do arquivo XML de configuração dos produtos e retorna uma lista com os produtos configurados, pronto para serem processados(extrair zips)." </summary>
        /// <param name="xmlPath"> Caminho para o XML de configuração dos produtos. </param>
        /// <returns> Lista de produtos configurados. Returns null se houver algum problema durante a leitura do XML. </returns>

        internal static List<Product> readXmlConfiguration(string xmlPath)
        {
            // Errors are collected for all products rather than stopping at the first, so one run
            // reports every problem found; at the end, any entry here makes the method return null
            // through escreveErros.
            List<string> lstErros = new List<string>();

            logger.Info("Iniciando leitura do XML de configuração de produtos.");

            // The outer catch turns any uncaught failure into a logged error and a null result.
            // That covers an unreadable file, a required element or attribute read outside an
            // inner try (the indexer yields null and the next member access throws), and the
            // exception escreveErros raises.
            try
            {
                List<Product> lstProdutos = new List<Product>();
                XmlDocument xmlDoc = new XmlDocument();
                logger.Info("Caminho log: " + xmlPath);
                // Load throws for a missing file or malformed XML, which ends the read with null
                // before any product is built.
                xmlDoc.Load(xmlPath);
                logger.Info("xml.Load - ok");
                XmlElement root = xmlDoc.DocumentElement;
                // GetElementsByTagName finds "produto" elements at any depth below the root, not
                // only direct children of it.
                XmlNodeList produtos = root.GetElementsByTagName("produto");

                foreach (XmlNode produto in produtos)
                {
                    // A produto element without a "nome" attribute throws here and ends the whole
                    // read through the outer catch.
                    string sProdName = produto.Attributes["nome"].Value;
                    logger.Info("(" + sProdName + ") Produto " + sProdName);

                    #region Caminho de origem(pasta com arquivos zip) do produto - OBRIGATÓRIO
                    /// Caminho de origem(pasta com arquivos zip) do produto
                    string pathOrgzip = produto["pathOrigem"].Attributes["path"].Value;
                    // The path above is read outside this try, so a missing pathOrigem element or
                    // path attribute aborts the whole read; only failures while checking or
                    // creating the folder are collected.
                    try
                    {
                        // An existing folder is left as it is; a missing one is created together
                        // with any missing parent folders, so later steps can rely on it being
                        // there.
                        if (Directory.Exists(pathOrgzip) == false)
                        {
                            Directory.CreateDirectory(pathOrgzip);
                            logger.Info("(" + sProdName + ") Diretório origem criado: " + pathOrgzip);
                        }
                        else
                        {
                            logger.Info("(" + sProdName + ") Diretório origem - ok: " + pathOrgzip);
                        }
                    }
                    catch (System.IO.IOException erIO)
                    {
                        // IOException covers, for instance, a path that names an existing file;
                        // other failures, such as invalid characters or missing permission, fall
                        // to the general catch and are recorded with the same message.
                        lstErros.Add("(" + sProdName + ") O caminho de origem não é um caminho válido. Caminho: " + pathOrgzip + ". Erro: " + erIO.Message);
                    }
                    catch (Exception exc)
                    {
                        lstErros.Add("(" + sProdName + ") O caminho de origem não é um caminho válido. Caminho: " + pathOrgzip + ". Erro: " + exc.Message);
                    }
                    #endregion

                    #region Caminho de destino(pasta com arquivos zip) do produto - OBRIGATÓRIO
                    /// Caminho de destino(pasta com arquivos zip) do produto
                    string pathDest = produto["pathDestino"].Attributes["path"].Value;
                    // Same pattern as the origin folder: pathDestino is required and read outside
                    // the try, and only folder creation failures are collected.
                    try
                    {
                        if (Directory.Exists(pathDest) == false)
                        {
                            Directory.CreateDirectory(pathDest);
                            logger.Info("(" + sProdName + ") Diretório destino criado: " + pathDest);
                        }
                        else
                        {
                            logger.Info("(" + sProdName + ") Diretório destino - ok: " + pathDest);
                        }
                    }
                    catch (System.IO.IOException erIO)
                    {
                        lstErros.Add("(" + sProdName + ") O caminho de destino não é um caminho válido. Caminho: " + pathDest + ". Erro: " + erIO.Message);
                    }
                    catch (Exception exc)
                    {
                        lstErros.Add("(" + sProdName + ") O caminho de destino não é um caminho válido. Caminho: " + pathDest + ". Erro: " + exc.Message);
                    }
                    #endregion

                    #region Caminho de rejeitados do produto - OBRIGATÓRIO
                    /// Caminho de rejeitados do produto
                    string pathRejeit = produto["pathRejeitados"].Attributes["path"].Value;
                    // Same pattern again for the pathRejeitados folder, which is also required.
                    try
                    {
                        if (Directory.Exists(pathRejeit) == false)
                        {
                            Directory.CreateDirectory(pathRejeit);
                            logger.Info("(" + sProdName + ") Diretório rejeitados criado: " + pathRejeit);
                        }
                        else
                        {
                            logger.Info("(" + sProdName + ") Diretório rejeitados - ok: " + pathRejeit);
                        }
                    }
                    catch (System.IO.IOException erIO)
                    {
                        lstErros.Add("(" + sProdName + ") O caminho de rejeitados não é válido. Caminho: " + pathRejeit + ". Erro(IOExc): " + erIO.Message);
                    }
                    catch (Exception exc)
                    {
                        lstErros.Add("(" + sProdName + ") O caminho de rejeitados não é válido. Caminho: " + pathRejeit + ". Erro: " + exc.Message);
                    }
                    #endregion

                    #region Caminho de arquivos zip vazios do produto - OPCIONAL
                    /// Caminho de arquivos zip vazios do produto - OPCIONAL
                    string pathzipvazio = produto["ArquivoRetorno"] != null && !string.IsNullOrEmpty(produto["ArquivoRetorno"].Attributes["path"].Value) ? produto["ArquivoRetorno"].Attributes["path"].Value : "";
                    // ArquivoRetorno is optional: with the element absent or its path empty the
                    // value is "", no folder is created, and unzipFileIonicDict writes no return
                    // files. If the element exists without a "path" attribute, the expression
                    // above throws and the outer catch ends the read.
                    try
                    {
                        if (!string.IsNullOrEmpty(pathzipvazio))
                        {
                            if (!Directory.Exists(pathzipvazio))
                            {
                                Directory.CreateDirectory(pathzipvazio);
                                logger.Info("(" + sProdName + ") Diretório zip Vazios criado: " + pathzipvazio);
                            }
                            else
                            {
                                logger.Info("(" + sProdName + ") Diretório zip Vazios - ok: " + pathzipvazio);
                            }
                        }
                    }
                    catch (System.IO.IOException erIO)
                    {
                        lstErros.Add("(" + sProdName + ") O caminho de zip Vazios não é válido. Caminho: " + pathzipvazio + ". Erro(IOExc): " + erIO.Message);
                    }
                    catch (Exception exc)
                    {
                        lstErros.Add("(" + sProdName + ") O caminho de zip Vazios não é válido. Caminho: " + pathzipvazio + ". Erro: " + exc.Message);
                    }
                    #endregion

                    #region Quantidade de threads para processar arquivos do produto - OBRIGATÓRIO
                    /// Quantidade de threads para processar arquivos do produto
                    int iQtdeThreads = 0;
                    try
                    {
                        // Convert.ToInt32 rejects non-numeric text and values outside the Int32
                        // range; a missing threads element or qtde attribute also lands in the
                        // catch, which records one error.
                        iQtdeThreads = Convert.ToInt32(produto["threads"].Attributes["qtde"].Value);
                        // Zero or negative counts are raised to one, so "0" and "-3" both give 1
                        // and the product always has at least one thread configured.
                        iQtdeThreads = iQtdeThreads < 1 ? 1 : iQtdeThreads;
                        logger.Info("(" + sProdName + ") iQtdeThreads: " + iQtdeThreads);

                    }
                    catch (Exception)
                    {
                        lstErros.Add("(" + sProdName + ") Quantidade de threads inválida.");
                    }
                    #endregion

                    #region Sub diretorios
                    /// Sub diretorios
                    /// Cria diretórios para extrair arquivos?
                    XmlNode pathNode = produto.SelectSingleNode("diretorios");
                    // Starts as false so a product without a "diretorios" element extracts every
                    // zip into the same destination folder.
                    bool bCreateDir = false;
                    if (pathNode != null) //Não é obrigatório mas muito recomendado.
                    {
                        try
                        {
                            // An empty attribute keeps false; any other text must be "true" or
                            // "false", case ignored, or Convert.ToBoolean throws and an error is
                            // collected. A missing attribute throws too and is collected the same
                            // way.
                            bCreateDir = !string.IsNullOrEmpty(produto["diretorios"].Attributes["criarParaDescompactar"].Value) ? Convert.ToBoolean(produto["diretorios"].Attributes["criarParaDescompactar"].Value) : false;
                        }
                        catch (Exception exc)
                        {
                            lstErros.Add("(" + sProdName + ") Ocorreu algum problema na configuração de criação de diretórios específicos para cada arquivo zip a ser extraído. Msg: " + exc.Message);
                        }
                    }
                    else
                    {
                        bCreateDir = false; //Desabilitado por Default caso a configuração não exista.
                    }

                    if (bCreateDir)
                    {
                        logger.Info("(" + sProdName + ") Será criado um diretório para cada arquivo zip descompactado.");
                    }
                    else
                    {
                        logger.Info("(" + sProdName + ") Todos os arquivos serão descompactados no mesmo diretório.");
                    }

                    #endregion

                    #region Validação dos dados extraídos - Controle da quantidade de diretórios
                    // Counts the validation options read successfully while validation is enabled;
                    // if it stays at zero, enabling validation is itself reported as an error.
                    // Only the "diretorios" option is read here, so the count ends as 0 or 1.
                    int iValidaOptions = 0;
                    /// Validação dos dados extraídos
                    XmlNode validaExtracao = produto.SelectSingleNode("validaExtracao");
                    bool bValidaExtracao = false;
                    int iQtdeNiveisDir = 0;
                    if (validaExtracao != null)
                    {
                        XmlAttribute habilitado = produto["validaExtracao"].Attributes["habilitado"];
                        // Without the "habilitado" attribute, validation stays off and no error is
                        // recorded.
                        if (habilitado != null)
                        {
                            try
                            {
                                bValidaExtracao = Convert.ToBoolean(habilitado.Value);
                                if (bValidaExtracao)
                                {
                                    logger.Info("(" + sProdName + ") Os arquivos zips serão validados durante a extração.");
                                }
                                else
                                {
                                    logger.Info("(" + sProdName + ") Os arquivos zips NÃO serão validados durante a extração.");
                                }
                            }
                            catch (Exception exc)
                            {
                                lstErros.Add("(" + sProdName + ") Erro ao obter o valor do atributo 'habilitado' do elemento 'validaExtracao'. Erro: " + exc.Message);
                            }
                        }
                        
                        if (bValidaExtracao)
                        {
                            #region Diretorios
                            { //Qtde de níveis de diretórios permitido dentro de um zip
                                XmlAttribute qtdeDiretorios = produto["validaExtracao"].Attributes["diretorios"];
                                if (qtdeDiretorios != null)
                                {
                                    try
                                    {
                                        // Parsed as Int16, so text outside -32768 to 32767 or
                                        // non-numeric text fails and is collected. With 0,
                                        // unzipFileIonicDict rejects any zip that holds folders.
                                        iQtdeNiveisDir = Convert.ToInt16(qtdeDiretorios.Value);
                                        iValidaOptions++;

                                        if (iQtdeNiveisDir > 0)
                                        {
                                            logger.Info("(" + sProdName + ") Serão permitidos diretórios dentro do arquivo zip");
                                        }
                                        else
                                        {
                                            logger.Info("(" + sProdName + ") Não serão permitidos diretórios dentro dos arquivos zip");
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        lstErros.Add("(" + sProdName + ")Erro ao obter o valor do atributo 'diretorios' do elemento 'validaExtracao'. Erro: " + exc.Message);
                                    }
                                }
                                // An absent attribute and one that fails to parse both leave the
                                // count at zero, so a bad value produces two errors, this one
                                // included.
                                if (iValidaOptions == 0)
                                {
                                    lstErros.Add("(" + sProdName + ") O serviço está habilitado para fazer validações, mas nenhuma validação foi configurada.");
                                }
                            }
                            #endregion
                        }
                    }
                    #endregion

                    #region Backup dos arquivos a serem processados - OBRIGATÓRIO
                    /// Backup dos arquivos a serem processados
                    bool bBackup = Convert.ToBoolean(produto["backupArquivos"].Attributes["habilitado"].Value);
                    // The "habilitado" value above and pathBkp here are read outside any inner
                    // try, so both attributes are required even when backup is off; a missing one
                    // ends the read with null.
                    string pathBkp = produto["backupArquivos"].Attributes["pathBkp"].Value;
                    int iQtdeDiasBackup = 0;

                    if (bBackup)
                    {
                        #region Qtde de dias de backup
                        try
                        {
                            // Read only when backup is on. The Int16 parse makes non-numeric or
                            // out-of-range text a collected error, and the count then stays 0.
                            iQtdeDiasBackup = Convert.ToInt16(produto["backupArquivos"].Attributes["qtdeDiasBackup"].Value);
                            logger.Info("(" + sProdName + ") Serão mantidos " + iQtdeDiasBackup + " dias de backup armazenados.");
                        }
                        catch (Exception exc)
                        {
                            lstErros.Add("(" + sProdName + ") Erro ao configurar a quantidade de dias de Backup. Erro: " + exc.Message);
                        }
                        #endregion

                        #region Backup path
                        try
                        {
                            // The backup root is created only when backup is enabled; copyToBkp
                            // later adds one subfolder per day beneath it.
                            if (!Directory.Exists(pathBkp))
                            {
                                Directory.CreateDirectory(pathBkp);
                                logger.Info("(" + sProdName + ") Diretório de backup de processamento de arquivos criado. Diretório: " + pathBkp);
                            }
                            else
                            {
                                logger.Info("(" + sProdName + ") Diretório de backup - ok: " + pathBkp);
                            }
                        }
                        catch (System.IO.IOException erIO)
                        {
                            lstErros.Add("(" + sProdName + ") O caminho de backup não é válido. Caminho: " + pathBkp + ". Erro: " + erIO.Message);
                        }
                        catch (Exception exc)
                        {
                            lstErros.Add("(" + sProdName + ") O caminho de backup não é um caminho válido. Caminho: " + pathBkp + ". Erro: " + exc.Message);
                        }
                        #endregion
                    }
                    #endregion

                    #region Envio de arquivos de confirmação de extração - OPCIONAL
                    /// Envio de arquivos de confirmação de extração
                    XmlNode confirmation = produto.SelectSingleNode("enviarConfirmacao");
                    bool bConfirmation = false;
                    string sPathConfirmation = string.Empty;

                    if (confirmation != null) //Tag para envio de confirmação é opcional
                    {
                        try
                        {
                            // Same rule as criarParaDescompactar: an empty value means off, and
                            // any other text must parse as a boolean.
                            bConfirmation = !string.IsNullOrEmpty(produto["enviarConfirmacao"].Attributes["habilitado"].Value) ? Convert.ToBoolean(produto["enviarConfirmacao"].Attributes["habilitado"].Value) : false;

                            // pathAck is read whenever the element is present, even with
                            // confirmation off, so a missing attribute is collected as an error.
                            // The folder is not created here; sendConfirmation creates it on first
                            // use.
                            sPathConfirmation = produto["enviarConfirmacao"].Attributes["pathAck"].Value;

                        }
                        catch (Exception exc)
                        {
                            lstErros.Add("(" + sProdName + ") Problemas com as configuração de envio de arquivos de confirmação de extração. Msg: " + exc.Message);
                        }
                    }
                    else
                    {
                        bConfirmation = false;
                    }

                    if (bConfirmation)
                    {
                        logger.Info("(" + sProdName + ") Arquivos de confirmação para: '" + sPathConfirmation + "'");
                    }
                    else
                    {
                        logger.Info("(" + sProdName + ") Envio de arquivos de confirmação desabilitado.");
                    }

                    #endregion

                    #region Tempo de descanso em segundos
                    /// Tempo de descanso em segundos para leitura do diretório de zips - OBRIGATÓRIO
                    int iSegDescanso = 0;
                    try
                    {
                        // The number of seconds is stored as given, with no range check, so 0 or a
                        // negative value is accepted.
                        iSegDescanso = Convert.ToInt32(produto["tempoDescanso"].Attributes["tempo"].Value);
                        logger.Info("(" + sProdName + ") Tempo de descanso para leitura do diretório de " + iSegDescanso + " segundos.");
                    }
                    catch (Exception exc)
                    {
                        lstErros.Add("(" + sProdName + ") Não foi possível ler as configurações de 'tempoDescanso'. Erro: " + exc.Message);
                    }

                    #endregion

                    #region Criação da instância de processamento
                    logger.Info("(" + sProdName + ") Criando instância de processamento do produto.");
                    // The Product is built before the extraction order, delete list and file
                    // filters are read, because those sections add their entries to this instance.
                    // The arguments are positional, so their order must match the Product
                    // constructor.
                    Product p = new Product(sProdName, pathOrgzip, pathDest, pathRejeit, pathzipvazio, iQtdeThreads, bCreateDir, bValidaExtracao, iQtdeNiveisDir, bBackup, iQtdeDiasBackup, pathBkp, bConfirmation, sPathConfirmation, iSegDescanso);
                    logger.Info("(" + p.Name + ") Instâcia de processamento criada.");
                    #endregion

                    #region Ordem de extração - OBRIGATÓRIO
                    /// Ordem de extração - OBRIGATÓRIO
                    /// Carrega a lista de ordens de extração por extensão, ordenando por ordem crescente.
                    try
                    {
                        // Each child of ordemExtracao needs "ordem" and "extensao". A missing
                        // attribute, or a non-element child such as an XML comment (whose
                        // Attributes is null), throws and stops the rest of the list with one
                        // collected error.
                        XmlNodeList extractionElements = produto["ordemExtracao"].ChildNodes;
                        List<string> sLstExtractionElements = new List<string>();
                        foreach (XmlNode extractionElem in extractionElements)
                        {
                            // Order and lowercased extension are joined with ';' so they can be
                            // sorted as one string and split apart again below.
                            sLstExtractionElements.Add(extractionElem.Attributes["ordem"].Value + ";" + extractionElem.Attributes["extensao"].Value.ToLower());
                        }

                        // This sorts the combined strings as text, so "10;csv" comes before
                        // "2;txt". unzipFileIonicDict orders entries by the numeric values it
                        // reads from produto.DctOrdemExtr, not by the order of this list.
                        sLstExtractionElements.Sort();

                        foreach (string sExtrElem in sLstExtractionElements)
                        {
                            string[] array = sExtrElem.Split(';');
                            // A non-numeric "ordem" throws here, and the catch below records a
                            // single error for the whole list.
                            int iOrder = Convert.ToInt32(array[0]);
                            string fileExtension = array[1];

                            #region Verifica se existe um caracter não permitido entre as extensões, pois se existir, a regex não funcionará.
                            // Any listed substring rejects the extension, for example ".csv" or
                            // "my file"; a bare extension such as "csv" or a lone "*" passes. The
                            // element is still added below, but the collected error makes the
                            // whole read return null.
                            List<string> lstCaract = new List<string>() { " ", ".", "name", "=", "!", "<", ">", "(", ")" };
                            if(lstCaract.Where(c=> fileExtension.Contains(c)).Count() > 0){                                
                                lstErros.Add("(" + sProdName + ") Foi encontrado um caracter não permitido entre as extensões. Utilize somente as extensões(exemplo:  fileExtension=\"csv\" ). O asterisco também é permitido(exemplo:  fileExtension=\"*\" ), pois este representa todos os arquivos, exceto as outras extensões que também estão na lista.");
                            }
                            #endregion

                            // Each extension is registered twice on the product: as an
                            // ExtractionElement, and as an extension-to-order pair.
                            p.addExtractionElement(new ExtractionElement(iOrder, fileExtension));
                            p.addExtractionElementOrder(fileExtension, iOrder);
                        }
                        logger.Info("(" + sProdName + ") Lista de ordem de extração criada.");
                    }
                    catch (Exception exc)
                    {
                        lstErros.Add("(" + sProdName + ") Erro ao configurar os dados da lista de ordem de extração. Msg: " + exc.Message);
                    }
                    #endregion

                    #region Apagar arquivos - OBRIGATÓRIO
                    /// Apagar arquivos - OBRIGATÓRIO
                    try
                    {
                        XmlNodeList itensToDelete = produto["apagarArquivos"].ChildNodes;
                        string sParaApagar = "(" + p.Name + ") Tipos de arquivos que serão apagados(";
                        foreach (XmlNode itemToDelete in itensToDelete)
                        {
                            // Enum.Parse is case-sensitive by default, so the value is lowercased
                            // to match the Local member names; text that names no member throws
                            // and is collected. The extension itself keeps its case.
                            string sLocal = itemToDelete.Attributes["local"].Value.ToLower();
                            string sExt = itemToDelete.Attributes["extensao"].Value;
                            Local local = (Local)Enum.Parse(typeof(Local), sLocal);
                            p.addItemToDelete(new ItemToDelete(local, sExt));
                            sParaApagar = sParaApagar + "(" + sLocal + ")" + sExt + " ";
                        }
                        sParaApagar = sParaApagar.Trim() + ") - Obs.: Arquivos dentro do zip não são apagados.";
                        logger.Info(sParaApagar);
                    }
                    catch (Exception exc)
                    {
                        lstErros.Add("(" + sProdName + ") Erro ao ler as configurações dos tipos de arquivos para serem apagados na 'origem' ou no 'destino'. Msg: " + exc.Message);
                    }
                    #endregion

                    #region Tipos de arquivo(s) que serão descompactados nesta instalação - OBRIGATÓRIO
                    // Tipos de arquivo(s) que serão descompactados nesta instalação - OBRIGATÓRIO
                    try
                    {
                        XmlNodeList itensFilter = produto["processarArquivos"].ChildNodes;
                        string sLog = "(" + p.Name + ") Tipos de arquivos a serem processados (";

                        foreach (XmlNode itemFilter in itensFilter)
                        {
                            // Same approach for the input filters: the lowercased extension must
                            // name a FiltroArqs member. An empty processarArquivos element adds no
                            // filters and records no error.
                            string sFileIn = itemFilter.Attributes["extensao"].Value.ToLower();
                            FiltroArqs fileIn = (FiltroArqs)Enum.Parse(typeof(FiltroArqs), sFileIn);
                            p.addFileFilter(new FileFilter(fileIn));
                            sLog = sLog + sFileIn + " ";
                        }
                        sLog = sLog.Trim() + ")";
                        logger.Info(sLog);
                    }
                    catch (Exception exc)
                    {
                        lstErros.Add("(" + sProdName + ") Erro ao configurar o tipo de arquivo que serão lidos na entrada: use 'zip' ou 'detr'. Msg: " + exc.Message);
                    }
                    #endregion

                    // The product is added even when some of its sections collected errors; the
                    // list is returned only when no product had any.
                    lstProdutos.Add(p);
                    logger.Info("(" + p.Name + ") Extração de zip configurada para este produto.");
                }

                // escreveErros logs every message and then throws, so this branch never returns
                // the list; the throw is caught below and the method returns null.
                if (lstErros.Count > 0)
                {
                    escreveErros(lstErros);
                }
                else
                {
                    logger.Info("Leitura do XML de configuração de produtos realizadas com sucesso.");
                }
                return lstProdutos;
            }
            catch (Exception e)
            {
                logger.Error("Não foi possível ler o XML de configuração de produtos. O serviço não poderá ser executado até que o(s) problema(s) seja(m) resolvido(s). Erro: " + e.Message);
                // Null is the only failure signal to the caller; the details are in the log lines
                // written above.
                return null;
            }
        }

        /// <summary>
        /// "Recebe uma lista de erros da leitura do XML de configuração de produtos e os registra no log do sistema."
        /// </summary>
        /// <param name="lstErros"> Lista de erros que serão impressos no log do sistema. "</param>
        internal static void escreveErros(List<string> lstErros)
        {
            // Logs a separator line, then each collected message, then throws with the count, for
            // example "3 erros encontrados.". In readXmlConfiguration that throw is caught and
            // turned into a null result.
            logger.Error("ERROS CONFIG XML______________________________________________________________________________________");
            foreach (string msg in lstErros)
            {
                logger.Error(msg);
            }
            throw new Exception(lstErros.Count + " erros encontrados.");
        }

        /// <summary>
        /// Descriptografa em memória e chama o método pra descompactar o arquivo.
        /// </summary>
        /// <param name="fInfo">Arquivo zip(criptografado) com as informações FileInfo</param>
        /// <param name="sPathDestino">Path destino - pasta onde será descompactado o arquivo</param>
        /// <param name="produto">Produto que está sendo processado - Para obter os dados de configuração do produto</param>
        
        internal static void descripto(FileInfo fInfo, string sPathDestino, Product produto, int idThread)
        {
            Stream stmArq;
            byte[] arqByte;
            try
            {
                // The whole file is decrypted into a byte array and wrapped in a MemoryStream, so
                // no decrypted copy is written to disk before extraction; unzipFileIonicDict
                // closes the stream.
                arqByte = Security.Encryption.Decrypt(fInfo);
                stmArq = new MemoryStream(arqByte);
                logger.Info("(" + produto.Name + ") Arquivo " + fInfo.Name + " descriptografado em memória. Thread ID: " + Thread.CurrentThread.ManagedThreadId);
            }
            catch (Exception e)
            {
                // Any decryption failure is rethrown with the sMsgErroDescripto prefix; only the
                // message of the original exception is kept, not its type.
                throw new Exception(sMsgErroDescripto + ". Mensagem: " + e.Message);
            }

            // This FileInfo is used only for its name. Every ".detr" in the full path becomes
            // ".zip", so "C:\in\a.detr" gives "a.zip", which then names the extraction folder, the
            // return file and the .ack file. The zip path itself need not exist.
            FileInfo fInfoZip = new FileInfo(fInfo.FullName.Replace(".detr",".zip"));

            try
            {

                string sPathDestinoUnzip = string.Empty;

                if (produto.BCreateDir)
                {
                    // Only the ".zip" extension is removed, as for a plain zip. For example,
                    // "a.zip" gives a folder "a", and "zipdata.zip" gives "zipdata".
                    sPathDestinoUnzip = Path.Combine(sPathDestino, fInfoZip.Name.Replace(".zip", string.Empty)); // Cria caminho dir
                    try
                    {
                        // A failure here is only logged; extraction still goes ahead into this
                        // path.
                        Directory.CreateDirectory(sPathDestinoUnzip); // Cria destino + nomezip s/ "zip"
                        
                    }
                    catch (Exception exc)
                    {
                        logger.Error("(" + produto.Name + ") Erro (descripto) ao criar diretório para extração de arquivos. Dir:'" + sPathDestinoUnzip + "'. Erro: " + exc.Message);
                    }
                }
                else
                {
                    // Without per-zip folders, all entries land directly in the product
                    // destination, and same-named files from different zips replace one another
                    // because extraction uses OverwriteSilently.
                    sPathDestinoUnzip = sPathDestino;
                }

                Utils.unzipFileIonicDict(stmArq, fInfoZip, sPathDestinoUnzip, produto, idThread); //07-11-2017

                logger.Info("(" + produto.Name + ") Arquivo " + fInfoZip.Name + " descompactado. Thread ID: " + Thread.CurrentThread.ManagedThreadId);
            }
            catch (Exception e)
            {
                // Extraction errors are wrapped with the zip path, so the final message reads as a
                // chain: "Erro arquivo '...' - Unzip Descripto: unzipFileIonicDict: ...".
                throw new Exception("Erro arquivo '"+ fInfoZip.FullName + "' - Unzip Descripto: " + e.Message);
            }
        }

        /// <summary>
        /// Descompacta um arquivo zip de um stream informado.
        /// </summary>
        /// <param name="streamArq">Stream com o arquivo zip que será descompactado</param>
        /// <param name="fInfo">Informações do arquivo(não descriptografado)</param>
        /// <param name="sPathDestino">Caminho para a pasta onde o arquivo será descompactado</param>
        /// <param name="produto">Produto que está sendo processado</param>        
        internal static void unzipFileIonicDict(Stream streamArq, FileInfo fInfo, string sPathDestino, Product produto, int idThread)
        {
            // Maps each entry to its extraction order; an entry left out of this map is never
            // extracted.
            Dictionary<ZipEntry, int> dctOrdemExtracao = new Dictionary<ZipEntry, int>();

            try
            {
                // A stream that is not a valid zip makes ZipFile.Read throw, and that failure goes
                // through the catch below like any other.
                using (ZipFile zip = ZipFile.Read(streamArq))
                {
                    ICollection<ZipEntry> zipEntries = zip.Entries;
                    // An empty zip counts as a failure. The return file is written first, then the
                    // throw reaches the catch below, which appends empty content to the same file
                    // again, so one empty .ret file results.
                    if (zipEntries.Count == 0) //07-11-2017
                    {
                        if (!string.IsNullOrEmpty(produto.ArquivoRetorno))
                        {
                            // The return file path is built by plain concatenation, so
                            // ArquivoRetorno must end with a directory separator for the file to
                            // land inside that folder; for "a.zip" the name is "01_a.ret".
                            File.AppendAllText(produto.ArquivoRetorno + "01_" + Path.GetFileNameWithoutExtension(fInfo.Name) + ".ret", "");
                        }
                        throw new Exception("o zip não contém nenhum arquivo ");
                    }

                    if (produto.BValidaExtracao)
                    {
                        // Directory entries and entries under a folder are counted, not nesting
                        // depth. Any positive QtdeNiveisDir allows directories of any depth.
                        int iNiveisDir = zip.Entries.Where(p => p.IsDirectory || p.FileName.Contains("/")).Count();
                        //Valida quantidade de diretórios dentro do zip
                        if (iNiveisDir > 0 && produto.QtdeNiveisDir == 0)
                        {
                            throw new Exception("o zip contém diretórios e a configuração do produto não o permite");
                        }                       
                    }

                    // Every entry is checked before anything is extracted, so a single entry that
                    // resolves outside the destination, such as "../x.txt", rejects the whole zip
                    // with nothing written.
                    foreach (ZipEntry entry in zipEntries)
                    {
                        if (!entradaDentroDoDestino(sPathDestino, entry.FileName))
                        {
                            throw new Exception("o zip contém uma entrada fora do diretório de destino: '" + entry.FileName + "'");
                        }
                    }

                    foreach (ZipEntry entry in zipEntries)
                    {
                        try
                        {
                            // The key is the text after the last '.' in the entry name,
                            // lowercased, so "sub/Data.CSV" gives "csv"; a name without a dot
                            // yields the whole name. A key missing from DctOrdemExtr throws, and
                            // the catch falls back to "*".
                            dctOrdemExtracao.Add(entry, produto.DctOrdemExtr[entry.FileName.Substring(entry.FileName.LastIndexOf('.') + 1).ToLower()]);
                        }
                        catch (Exception)
                        {
                            // Without a "*" entry, files whose extension is not configured are
                            // skipped silently: they are neither extracted nor reported.
                            if (produto.DctOrdemExtr.Keys.Contains("*"))
                            {
                                dctOrdemExtracao.Add(entry, produto.DctOrdemExtr["*"]);
                            }
                        }
                    }

                    // Entries are extracted in ascending order value, so with csv=1 and txt=2
                    // every csv file is written before any txt file. Entries with the same value
                    // keep the dictionary's enumeration order.
                    foreach (KeyValuePair<ZipEntry, int> itemDctExtracao in dctOrdemExtracao.OrderBy(key => key.Value))
                    {
                        // Entry paths, folders included, are recreated under sPathDestino, and
                        // existing files are replaced without notice.
                        itemDctExtracao.Key.Extract(sPathDestino, ExtractExistingFileAction.OverwriteSilently);
                        // The log counts the '/' separators in the entry name as its folder depth,
                        // so "a/b/c.txt" shows 2.
                        logger.Info("(" + produto.Name + ") " + fInfo.Name + " - " + itemDctExtracao.Key.FileName + " - NiveisDir: "+ itemDctExtracao.Key.FileName.Where(p=> p=='/').Count() + " - Thread ID: " + Thread.CurrentThread.ManagedThreadId);
                    }

                    // The acknowledgement is written only after every selected entry has been
                    // extracted. A failure while writing it goes through the catch below like an
                    // extraction failure, so a return file is written too.
                    if (produto.BConfirmation)
                    {
                        sendConfirmation(produto.SPathConfirmation, fInfo.Name);
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure path, including the empty, folder and destination checks above,
                // writes the return file when ArquivoRetorno is set and then rethrows with the
                // method name prefixed.
                if (!string.IsNullOrEmpty(produto.ArquivoRetorno))
                {
                    File.AppendAllText(produto.ArquivoRetorno + "01_" + Path.GetFileNameWithoutExtension(fInfo.Name) + ".ret", "");
                }
                throw new Exception("unzipFileIonicDict: "+e.Message);
            }
            finally
            {
                // The stream is closed in every case, so the MemoryStream from descripto is
                // released even when reading the zip fails; a failure while closing is only
                // logged.
                try
                {
                    streamArq.Close();
                    streamArq.Dispose();
                }
                catch (Exception exc)
                {
                    logger.Info("Error: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Verifica se o caminho de uma entrada do zip permanece dentro do diretório de destino.
        /// </summary>
        private static bool entradaDentroDoDestino(string sPathDestino, string sEntryName)
        {
            // An empty destination is treated as the current directory. GetFullPath resolves ".."
            // segments, so the comparison below sees the real target.
            string sBase = Path.GetFullPath(string.IsNullOrEmpty(sPathDestino) ? "." : sPathDestino);
            // The trailing separator stops a sibling folder from passing the prefix test: with
            // base "C:\dest\" the target "C:\dest2\x" is rejected, whereas against "C:\dest" it
            // would match.
            if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                sBase += Path.DirectorySeparatorChar;
            }
            // Path.Combine returns the second path alone when it is rooted, so an absolute entry
            // name such as "C:\x.txt" is compared as it stands and fails the test.
            string sAlvo = Path.GetFullPath(Path.Combine(sBase, sEntryName));
            // Case is ignored, so "C:\DEST\" and "c:\dest\" count as the same base.
            return sAlvo.StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Envia um aquivo de confirmação de extração para um diretorio
        /// </summary>
        /// <param name="pathConfirm">Diretório onde o arquivo de confirmação será armazenado/enviado</param>
        /// <param name="nomeArquivoZip">Nome do arquivo zip</param>
        internal static void sendConfirmation(string pathConfirm, string nomeArquivoZip)
        {
            try
            {
                // The folder is created on demand, because readXmlConfiguration does not create
                // pathAck.
                if (!Directory.Exists(pathConfirm))
                {
                    Directory.CreateDirectory(pathConfirm);
                }
                // The acknowledgement takes the zip's name with ".zip" replaced by ".ack", so
                // "a.zip" gives "a.ack"; every ".zip" in the name is replaced, not only the last
                // one.
                string nomeArqConfirm = Path.Combine(pathConfirm, nomeArquivoZip.Replace(".zip", ".ack"));
                // Opening with append set to false creates or truncates the file, so an existing
                // acknowledgement is replaced by an empty one; the empty body writes nothing.
                using (StreamWriter ack = new StreamWriter(nomeArqConfirm, false))
                {
                    ;
                }
            }
            catch (Exception e)
            {
                throw new Exception("sendConfirmation - Erro ao gerar arquivo de confirmação. Erro: " + e.Message);
            }
        }

        /// <summary>
        /// Verifica se um arquivo está sendo usado por outro processo ou se é possível utilizá-lo(true).
        /// </summary>
        /// <param name="fileName">Nome do arquivo com o path completo</param>
        /// <returns>true = Arquivo livre para uso | false = Arquivo em uso por outro processo</returns>
        internal static bool livreParaUso(String fileName)
        {
            // If the file can be opened for exclusive access it means that the file
            // is no longer locked by another process.  
            try
            {
                // FileShare.Delete lets other handles delete the file but not read or write it, so
                // the open fails while any other handle with read or write access is open. A
                // successful open is closed at once by the using block.
                using (FileStream inputStream = System.IO.File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Delete))
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                // A locked file is recognised only by its message text in Portuguese or English.
                // Every other failure, such as a missing file, is rethrown wrapped.
                if (exc.Message.Contains(sMsgSendoUsado) || exc.Message.Contains(sMsgBeingUsed))
                {
                    logger.Info("Em uso: " + fileName);
                    return false; //Arquivo está em uso por outro programa
                }

                throw new Exception("Erro ao verificar se arquivo está livre. Erro: " + exc.Message);
            }
        }

        /// <summary>
        /// Apaga arquivos que foram marcados como rejeitados
        /// </summary>
        /// <param name="produto"></param>
        internal static void deleteRejectedFiles(Product produto)
        {
            logger.Info("(" + produto.Name + ") Início da deleção por tipo de arquivos.");
            foreach (ItemToDelete itemToDel in produto.ItensToDelete)
            {
                // Every delete rule that is not "origem" applies to the destination folder.
                string pathApagar = itemToDel.Local == Local.origem ? produto.SourcePath : produto.DestinationPath;
                DirectoryInfo dirApagar = new DirectoryInfo(pathApagar);
                logger.Debug("(" + produto.Name + ") Iniciando deleção de arquivos " + itemToDel.FileExtension);

                // The pattern is "*." plus the configured extension, for example "*.txt", and only
                // the top level of the folder is searched. A missing folder makes GetFiles throw,
                // and that exception is not caught here.
                FileInfo[] filesToDel = dirApagar.GetFiles("*." + itemToDel.FileExtension);

                if (filesToDel.Length > 0)
                {
                    logger.Debug("(" + produto.Name + ") " + filesToDel.Length + " arquivo(s) "+itemToDel.FileExtension+" encontrado(s).");
                }

                foreach (FileInfo fileToDel in filesToDel)
                {
                    try
                    {
                        fileToDel.Delete();
                        logger.Debug("(" + produto.Name + ") Arquivo "+fileToDel.FullName+" deletado.");
                        // Pauses 10 ms after each deletion, so a folder with 500 matching files
                        // takes at least 5 seconds.
                        System.Threading.Thread.Sleep(10);
                    }
                    catch (Exception exc)
                    {
                        // A failed deletion is logged, and the loop goes on with the next file.
                        logger.Error("(" + produto.Name + ") Erro ao apagar arquivo marcado como rejeitado para o produto.");
                        logger.Error("(" + produto.Name + ") Nome arquivo: " + fileToDel.FullName);
                        logger.Error("(" + produto.Name + ") Msg de Erro: " + exc.Message);
                    }
                }
                logger.Debug("(" + produto.Name + ") Fim da deleção de arquivos do tipo " + itemToDel.FileExtension);
            }
            logger.Info("(" + produto.Name + ") Fim da deleção por tipo de arquivos.");
        }       

        ///<summary>
        ///Deleta o arquivo informado no parâmetro
        ///</summary>
        ///<param name="file">Nome do arquivo com path e extensão que será apagado.</param>
        internal static void deleteFile(string file)
        {
            try
            {
                // A null, empty or missing path is ignored without logging; a failure in the
                // delete itself is only logged, so callers get no signal either way.
                if (!string.IsNullOrEmpty(file) && (File.Exists(file)))
                {
                    File.Delete(file);
                    logger.Debug("Arquivo " + file + " deletado com sucesso.");
                }
            }
            catch (Exception x)
            {
                logger.Error("Não foi possível excluir o arquivo \"" + file + "\": " + x.Message);
            }
        }

        ///<summary>
        ///Deleta o diretorio informado no parâmetro
        ///</summary>
        ///<param name="file">Path do diretório.</param>
        internal static void deleteDirectory(string sDirectoryName)
        {
            try
            {
                if (!string.IsNullOrEmpty(sDirectoryName) && (Directory.Exists(sDirectoryName)))
                {
                    // Directory.Delete without the recursive flag removes only an empty folder; a
                    // non-empty one throws, and that is only logged.
                    Directory.Delete(sDirectoryName);
                    logger.Debug("Diretorio " + sDirectoryName + " deletado com sucesso.");
                }
            }
            catch (Exception x)
            {
                logger.Error("Não foi possível excluir o diretorio \"" + sDirectoryName + "\": " + x.Message);
            }
        }

        /// <summary>
        /// Copia um arquivo para o diretório de backup
        /// </summary>
        /// <param name="arquivoOrigem">Arquivo que será copiado - informar o path completo</param>
        /// <param name="nomeProduto">Nome do produto para ser usado em arquivo de log</param>
        /// <param name="pathBkp">Caminho do diretórios de backups</param>
        /// <returns>true-Sucesso | false-Erro</returns>
        internal static bool copyToBkp(string sFile, string sPathBkp, string nomeProduto)
        {
            string sPathBkpDay = string.Empty;
            string sFileNameWithPath = string.Empty;

            if (!string.IsNullOrEmpty(sFile)) //Se o nome do arquivo não estiver vazio ou nulo
            {
                if (File.Exists(sFile))
                {
                    FileInfo file = new FileInfo(sFile);
                    // The daily folder name follows "yyyy-MM(MMM)-dd", with the abbreviated month
                    // taken from the current culture. cleanUpBkp later reads the date back from
                    // fixed positions in this name through sToDate.
                    sPathBkpDay = Path.Combine(sPathBkp, System.DateTime.Now.ToString("yyyy-MM(MMM)-dd"));
                    // Only ".zip" is renamed, so "a.zip" becomes "a_bkp.zip" and a ".detr" name is
                    // copied unchanged. The copy replaces an earlier backup of the same name in
                    // that day's folder.
                    sFileNameWithPath = Path.Combine(sPathBkpDay, file.Name.Replace(".zip","_bkp.zip"));

                    try
                    {
                        if (!Directory.Exists(sPathBkpDay)) // Cria o diretorio se não existir.
                        {
                            Directory.CreateDirectory(sPathBkpDay);
                        }

                        //Copia o arquivo para o diretorio de backup.
                        File.Copy(file.FullName, sFileNameWithPath, true);
                        logger.Debug("(" + nomeProduto + ") Arquivo " + sFileNameWithPath + " copiado para o diretório de Backup.");

                        // Returns true only after the copy succeeds; every other path logs and
                        // returns false without throwing.
                        return true;
                    }
                    catch (Exception e)
                    {
                        logger.Error("(" + nomeProduto + ") Não foi posível copiar o arquivo para o Backup e por isso não poderá ser processado. Erro: " + e.Message);
                        return false;
                    }

                }
                else
                {
                    logger.Error("(" + nomeProduto + ") copyToBkp - Erro: Arquivo não existe no diretório de origem");
                    return false; // Sai com erro
                }
            }
            else
            {
                logger.Error("(" + nomeProduto + ") copyToBkp - Erro: Nome do arquivo nulo ou vazio.");
                return false; // Sai com erro
            }
        }

        /// <summary>
        /// Move o arquivo informado para a pasta rejeitados
        /// </summary>
        /// <param name="sourceFilePath">Path do arquivo que será mocido para rejeitados</param>
        /// <param name="rejectedPath">Path da pasta Rejeitados</param>
        /// <param name="produto">Produto que está sendo processado</param>
        internal static void moveToRejectedFolder(string sourceFilePath, string rejectedPath, string nomeProduto){
            FileInfo file = null;
            string sFileName = string.Empty;
            string sDestFile = string.Empty;
            try
            {
                // A null path, or a file that no longer exists, is ignored without any log entry.
                if (sourceFilePath != null)
                {
                    if (File.Exists(sourceFilePath))
                    {
                        file = new FileInfo(sourceFilePath);
                        sFileName = file.Name;
                        sDestFile = Path.Combine(rejectedPath, sFileName);                       

                        // File.Move does not overwrite, so a file of the same name already in the
                        // rejected folder is removed first. deleteFile logs and hides its own
                        // failure, in which case the move throws and is logged below.
                        if (File.Exists(sDestFile))
                        {
                            deleteFile(sDestFile);
                        }

                        File.Move(sourceFilePath, sDestFile);
                        logger.Info("(" + nomeProduto + ") Arquivo '" + sFileName + "' movido para o diretório '" + rejectedPath + "' com sucesso.");
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so the caller cannot tell whether the file was moved.
                logger.Error("(" + nomeProduto + ") Não foi possível mover o arquivo '" + sFileName + "' para o diretório '" + rejectedPath + "': " + e.Message);
            }
        }

        /// <summary>
        /// Escreve uma mensagem de erro no EventViewer.
        /// </summary>
        /// <param name="message">Texto que será escrito no EventViewer - Atenção maior que 2000 caracters dispara uma exception.</param>
        internal static void writeEventViewerError(string message)
        {
            try
            {
                // Creating an event source usually needs administrative rights. Any failure here
                // or in the write is swallowed, so this method never throws and may write nothing.
                if (!EventLog.SourceExists("BelvoRia"))
                {
                    EventLog.CreateEventSource("BelvoRia", "BelvoRia");
                }

                // Every entry uses the source "BelvoRia" and event id 5000.
                EventLog.WriteEntry("BelvoRia", message, EventLogEntryType.Error, 5000);
            }
            catch (Exception)
            { }
        }
        
        /// <summary>
        /// Apaga os backups que já foram realizados no diretório.
        /// </summary>
        /// <param name="nomeProduto">Nome do produto para ser usado na impressão de log</param>
        /// <param name="dataLimite">Ultima data de diretórios de backups que deverão ser mantidos</param>
        /// <param name="sPathBackup">Diretório com os backups</param>
        internal static void cleanUpBkp(string nomeProduto, DateTime dataLimite, string sPathBackup)
        {

            // Folders to delete are gathered first and removed in a second pass; a failure on one
            // folder is logged, and the rest are still removed.
            List<string> lstListToDel = new List<string>();
            if (Directory.Exists(sPathBackup))
            {
                DirectoryInfo dirBkp = new DirectoryInfo(sPathBackup);
                DirectoryInfo[] directories = dirBkp.GetDirectories();
                foreach(DirectoryInfo dir in directories){ //Esse tratamento é apenas para não ler e tentar apagar outros diretórios que não foram criados pelo serviço.
                    // A folder whose name cannot be parsed gets today's date from sToDate, so it
                    // is kept unless dataLimite is later than the start of today.
                    if (sToDate(dir.Name) < dataLimite)
                    {
                        lstListToDel.Add(dir.FullName);
                    }
                }
                
                foreach (string dirToDel in lstListToDel)
                {
                    try
                    {

                        logger.Info("(" + nomeProduto + ") Apagando diretório " + dirToDel);
                        // The recursive flag removes the folder together with every backup inside
                        // it.
                        Directory.Delete(dirToDel, true);
                        logger.Info("(" + nomeProduto + ") Diretório \"" + dirToDel + "\" apagado com sucesso.");
                    }
                    catch (Exception x)
                    {
                        logger.Error("(" + nomeProduto + ") Não foi possível apagar o diretório \"" + dirToDel + "\". Erro: " + x.Message);
                    }
                }
            }
            else
            {
                // A missing backup root is only logged; nothing is created here.
                logger.Error("(" + nomeProduto + ") O backup esta marcado como habilitado, porém o seguinte diretório não existe, e já deveria ter sido criado no start do serviço.");
            }
        }
        
        /// <summary>
        /// Apaga arquivos temporários do destino
        /// São arquivos com extenção tmp + datetime, com isso é possível apagar arquivos com mais de 5 minutos, para não apagar arquivos que 
        /// estão sendo escritos no momento.        
        /// </summary>
        /// <param name="lstProdutos">Lista de produtos cadastrados no sistema</param>
        internal static void cleanUpTmp(List<Product> lstProdutos)
        {

            foreach(Product p in lstProdutos)
            {
                // Products whose destination folder is missing are skipped without a log entry.
                if (Directory.Exists(p.DestinationPath))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(p.DestinationPath);
                    // On Windows, a three-letter extension pattern such as "*.tmp" also matches
                    // longer extensions that begin with it, such as ".tmp" followed by more
                    // characters. Only the top level of the destination is searched.
                    FileInfo[] fileInfos = directoryInfo.GetFiles("*.tmp");
                    int iQtdeApagados = 0;

                    logger.Info("Produto " + p.Name + ": " + fileInfos.Length + " arquivos temporários encontrados.");

                    foreach (FileInfo file in fileInfos)
                    {
                        try
                        {
                            // Age is measured from LastWriteTime. A file last written 120 seconds
                            // ago is logged and kept, while one written six minutes ago is
                            // deleted.
                            TimeSpan dif = DateTime.Now - file.LastWriteTime;
                            TimeSpan minutosApagar = new TimeSpan(0, 5, 0); //minutos

                            if (dif > minutosApagar)//Como os arquivos sempre tem algum processamento, estão em constante uso, será apagado somente arquivos com mais de 5 minutos.
                            {
                                File.Delete(file.FullName);
                                iQtdeApagados++;
                            }
                            else
                            {
                                logger.Info("Arquivo " + file.FullName + " não será apagado pois está no diretório a apenas " + dif.TotalSeconds + " segundos.(mínimo = " + minutosApagar.TotalSeconds + "segundos)");
                            }
                        }
                        catch (Exception exc)
                        {
                            logger.Error("Erro ao apagar arquivo temporário, Erro: " + exc.Message);
                        }
                    }
                    logger.Info("Produto " + p.Name + ": " + iQtdeApagados + " arquivos temporários apagados.");
                }
            }
        }

        /// <summary>
        /// Converte uma data no formato YYYY-MM-DD em DateTime
        /// </summary>
        /// <param name="sData">Data no formato YYYY-MM-DD, exemplo: 2016-11-01</param>
        /// <returns>Nova data</returns>
        private static DateTime sToDate(string sData)
        {
            // The input looks like "2016-11(nov)-01". Characters 13–14 are the day, 5–6 the month
            // and 0–3 the year, which gives "01/11/2016". This only works with a three-character
            // month abbreviation between the parentheses; a shorter name is left to fail the parse.
            string sDataFormatada = sData.Length < 15 ? string.Empty : sData.Substring(13, 2) + "/" + sData.Substring(5, 2) + "/" + sData.Substring(0, 4);
            DateTime data;

            // The format info puts the day before the month, matching the day/month/year string
            // built above; its date separator is '/'.
            DateTimeFormatInfo myDTFI = new DateTimeFormatInfo();
            myDTFI.ShortDatePattern = "dd-MM-yyyy";
            
            // A name shorter than 15 characters becomes an empty string here and fails to parse,
            // as does any name whose fixed positions do not hold digits; both cases fall back to
            // today's date.
            if(!DateTime.TryParse(sDataFormatada, myDTFI, DateTimeStyles.None, out data))
            {
                logger.Error("Erro ao converter o nome da pasta \"" + sData + "\" para uma data. A pasta não será apagada.");
                //Retorna hoje para que a pasta não seja apagada.
                return DateTime.Now.Date;
            }
            else
            {
                return data;
            }
        }
    }
}

/*
 * Holds the settings loaded for each product, which the service's processing threads and daily
 * cleanups read. These cover folders, worker count, backup and confirmation options, idle time,
 * file filters, extraction order and items to delete. The Product constructor fixes the scalar
 * values and creates empty lists and a dictionary, which the add methods then fill. FileFilter,
 * ExtractionElement and ItemToDelete are small value holders whose values are set once by their
 * constructors.
 */
using System;
using System.Collections.Generic;

namespace BelvoRia
{
    /// <summary>
    /// Folder where an ItemToDelete is looked for: the product's source or destination folder.
    /// </summary>
    public enum Local
    {
        origem,
        destino
    }

    /// <summary>
    /// Kinds of batch a product can process, read from "processarArquivos".
    /// </summary>
    public enum FiltroArqs
    {
        /// <summary>
        /// FileFilter uses the member name itself as the extension, so renaming a member changes
        /// which files are listed.
        /// </summary>
        zip,
        detr
    }

    /// <summary>
    /// One kind of batch searched for in the source folder, as "*." plus fileExtension.
    /// </summary>
    public class FileFilter
    {
        public readonly string fileExtension;

        public FileFilter(FiltroArqs filtro)
        {
            fileExtension = filtro.ToString();
        }
    }

    /// <summary>
    /// Pairs an extraction order with a file extension, read from "ordemExtracao";
    /// both values are fixed at construction.
    /// </summary>
    public class ExtractionElement
    {
        private int order;
        private string fileExtension;

        public int Order
        {
            get { return order; }
        }

        public string FileExtension
        {
            get { return fileExtension; }
        }

        public ExtractionElement(int order, string fileExtension)
        {
            this.order = order;
            this.fileExtension = fileExtension;
        }
    }

    /// <summary>
    /// Extension of files to delete, paired with the folder (Local) in which they are looked for.
    /// Both values are set only by the constructor.
    /// </summary>
    public class ItemToDelete
    {
        private Local local;
        private string fileExtension;

        public Local Local
        {
            get { return local; }
        }

        public string FileExtension
        {
            get { return fileExtension; }
        }

        public ItemToDelete(Local local, string fileExtension)
        {
            this.local = local;
            this.fileExtension = fileExtension;
        }
    }

    /// <summary>
    /// Settings for one product. Its Name keys the product's processing thread and is how the
    /// product of an ended thread is found again. Two products with the same name therefore get
    /// only one thread.
    /// </summary>
    public class Product
    {
        private string name;
        private string sourcePath;
        private string destinationPath;
        private string rejectedPath;
        private string arquivoRetorno;
        private bool bEnabledBkp;
        private int qtdeDiasBkp;
        private string sPathBkp;
        private TimeSpan executionTime;
        private int qtdeThreads;
        private bool bCreateDir;
        private bool bValidaExtracao;
        private int qtdeNiveisDir;
        private bool bConfirmation;
        private string sPathConfirmation;
        private List<ExtractionElement> extractionHierarchy;
        private List<ItemToDelete> itensToDelete;
        private List<FileFilter> lstFileFilters;
        private Dictionary<string, int> dctOrdemExtr;

        /// <summary>
        /// executionTime is given in seconds, so 30 becomes 00:00:30. The product thread sleeps
        /// that long when its source folder has no matching files.
        /// </summary>
        public Product(string name, string sourcePath, string destinationPath, string rejectedPath, string arquivoRetorno, int iQtdeThreads, bool bCreateDirectory, bool bValidaExtr, int iNiveisDir, bool bEnabledBackup, int iQtdeDiasBkp, string sPathBackup, bool bSendConfirmation, string pathConfirmation, int executionTime)
        {
            this.name = name;
            this.sourcePath = sourcePath;
            this.destinationPath = destinationPath;
            this.rejectedPath = rejectedPath;
            this.arquivoRetorno = arquivoRetorno;

            qtdeThreads = iQtdeThreads;
            bCreateDir = bCreateDirectory;
            bValidaExtracao = bValidaExtr;
            qtdeNiveisDir = iNiveisDir;
            this.executionTime = new TimeSpan(0, 0, executionTime);

            bEnabledBkp = bEnabledBackup;
            qtdeDiasBkp = iQtdeDiasBkp;
            sPathBkp = sPathBackup;

            bConfirmation = bSendConfirmation;
            sPathConfirmation = pathConfirmation;

            // The lists and the dictionary start empty and are filled only through the add methods
            // below; LstFileFilters can also be replaced.
            extractionHierarchy = new List<ExtractionElement>();
            itensToDelete = new List<ItemToDelete>();
            lstFileFilters = new List<FileFilter>();
            dctOrdemExtr = new Dictionary<string,int>();

        }

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public String SourcePath
        {
            get { return sourcePath; }
            set { sourcePath = value; }
        }

        public String DestinationPath
        {
            get { return destinationPath; }
            set { destinationPath = value; }
        }

        public String RejectedPath
        {
            get { return rejectedPath; }
            set { rejectedPath = value; }
        }

        public String ArquivoRetorno
        {
            get { return arquivoRetorno; }
            set { arquivoRetorno = value; }
        }

        /// <summary>
        /// Controls both the backup copy made before a file is unpacked and the daily cleanup of
        /// old backups under SPathBkp.
        /// </summary>
        public bool BEnabledBkp
        {
            get { return bEnabledBkp; }
            set { bEnabledBkp = value; }
        }

        /// <summary>
        /// Days of backups kept. The daily cleanup uses midnight today minus this many days as its
        /// cutoff.
        /// </summary>
        public Int32 QtdeDiasBkp
        {
            get { return qtdeDiasBkp; }
            set { qtdeDiasBkp = value; }
        }

        public string SPathBkp
        {
            get { return sPathBkp; }
            set { sPathBkp = value; }
        }


        public bool BConfirmation
        {
            get { return bConfirmation; }
            set { bConfirmation = value; }
        }

        public string SPathConfirmation
        {
            get { return sPathConfirmation; }
            set { sPathConfirmation = value; }
        }        

        public TimeSpan ExecutionTime
        {
            get { return executionTime; }
            set { executionTime = value; }
        }

        /// <summary>
        /// Passed to the worker pool created for this product's thread.
        /// </summary>
        public int QtdeThreads
        {
            get { return qtdeThreads; }
            set { qtdeThreads = value; }
        }

        /// <summary>
        /// When true, each zip is extracted into its own folder named after the archive; when
        /// false, straight into DestinationPath.
        /// </summary>
        public bool BCreateDir
        {
            get { return bCreateDir; }
            set { bCreateDir = value; }
        }

        public bool BValidaExtracao
        {
            get { return bValidaExtracao; }
            set { bValidaExtracao = value; }
        }

        public int QtdeNiveisDir
        {
            get { return qtdeNiveisDir; }
            set { qtdeNiveisDir = value; }
        }

        public List<ExtractionElement> ExtractionHierarchy
        {
            get { return extractionHierarchy; }
        }

        /// <summary>
        /// Getter only; entries come from addExtractionElementOrder.
        /// </summary>
        public Dictionary<string, int> DctOrdemExtr
        {
            get { return dctOrdemExtr; }            
        }

        public List<ItemToDelete> ItensToDelete
        {
            get { return itensToDelete; }
        }

        /// <summary>
        /// processProduct reads this list on every pass, so a replaced list takes effect on the
        /// next pass. An empty list means no files are ever found.
        /// </summary>
        public List<FileFilter> LstFileFilters 
        {
            get { return lstFileFilters; }
            set { lstFileFilters = value; }
        }

        public void addExtractionElement(ExtractionElement extractionElement)
        {
            extractionHierarchy.Add(extractionElement);
        }

        public void addExtractionElementOrder(string keyExtension, int valueOrder)
        {
            // Dictionary.Add throws ArgumentException on a repeated extension, so each extension
            // can hold only one order.
            dctOrdemExtr.Add(keyExtension, valueOrder);
        }      

        public void addItemToDelete(ItemToDelete itemToDelete)
        {
            itensToDelete.Add(itemToDelete);
        }

        public void addFileFilter(FileFilter fFilter)
        {
            lstFileFilters.Add(fFilter);
        }
    }
}

using ReadinessCheck.Models.Interface;

namespace ReadinessCheck.Models
{
    /// <summary>
    /// Installation folder of PrinoZo 4 (MCC): holds the database program mcc_db.exe
    /// </summary>
    public class PrinoZoFolder : IPrinoZoFolder
    {
        public string ProductName => "PrinoZo Client";

        public string[] RequiredDirectoryNames => [];

        public string[] RequiredFileNames => ["mcc_db.exe"];
    }

    /// <summary>
    /// Installation folder of PrinoZo Transfer (MCT): holds the database program mct_db.exe
    /// </summary>
    public class PrinoZoTransferFolder : IPrinoZoFolder
    {
        public string ProductName => "PrinoZo Terminal";

        public string[] RequiredDirectoryNames => [];

        public string[] RequiredFileNames => ["mct_db.exe"];
    }
}

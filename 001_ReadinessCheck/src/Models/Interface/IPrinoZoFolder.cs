namespace ReadinessCheck.Models.Interface
{
    public interface IPrinoZoFolder
    {
        /// <summary>„PrinoZo Client“ or „PrinoZo Terminal“ </summary>
        string ProductName { get; }

        /// <summary>Required subfolders. Input: just names </summary>
        string[] RequiredDirectoryNames { get; }

        /// <summary>Required files. Input: just names </summary>
        string[] RequiredFileNames { get; }
    }
}

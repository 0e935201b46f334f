namespace CatalogBase
{
    /// <summary>
    /// Plain holder for association data; every property starts null and nothing validates it.
    /// </summary>
    internal class FileAssociation
    {
        public string Extension { get; set; }
        public string ProgId { get; set; }
        public string FileTypeDescription { get; set; }
        public string ExecutableFilePath { get; set; }
    }
}

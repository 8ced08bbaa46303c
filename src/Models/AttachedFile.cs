namespace ProjectDatabase.Models
{
    /// <summary>
    /// Хранит инфо о прикреплённом к компоненту файле:
    ///  - FileName: отображаемое имя (например, "Report.pdf")
    ///  - FilePath: полный путь к файлу (D:\Files\Report.pdf)
    /// </summary>
    public class AttachedFile
    {
        /// <summary>
        /// Plain holder; neither property is validated, and both may be null.
        /// </summary>
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }
}

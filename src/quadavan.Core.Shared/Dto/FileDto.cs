using System;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Dto
{
    /// <summary>
    /// A file made for download or e-mail: its content waits in the temporary file cache under FileToken.
    /// </summary>
    public class FileDto
    {
        [Required]
        public string FileName { get; set; }

        public string FileType { get; set; }

        [Required]
        public string FileToken { get; set; }

        public FileDto()
        {
        }

        public FileDto(string fileName, string fileType)
        {
            FileName = fileName;
            FileType = fileType;
            FileToken = Guid.NewGuid().ToString("N");
        }
    }
}

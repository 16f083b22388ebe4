using Abp.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc;
using quadavan.Dto;
using quadavan.Storage;

namespace quadavan.Web.Controllers
{
    /// <summary>
    /// Hands out the files that the exporters and report workers leave in the temp file cache: the FileDto they
    /// return names the token, the type and the download name.
    /// </summary>
    [Route("[controller]/[action]")]
    public class FileController : AbpController
    {
        private readonly ITempFileCacheManager _tempFileCacheManager;

        public FileController(ITempFileCacheManager tempFileCacheManager)
        {
            _tempFileCacheManager = tempFileCacheManager;
        }

        [HttpGet]
        public ActionResult DownloadTempFile(FileDto file)
        {
            var fileBytes = _tempFileCacheManager.GetFile(file.FileToken);
            if (fileBytes == null)
            {
                return NotFound();
            }

            return File(fileBytes, file.FileType, file.FileName);
        }
    }
}

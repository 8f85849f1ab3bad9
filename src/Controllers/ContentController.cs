/*
 * Accepts an uploaded form file on POST /content/tmp/{tmpId}/{*path} and hands its stream to the
 * content service under that id and path. The catch-all segment lets path hold slashes, and any
 * failure is logged and answered with status 500.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;
using System.IO;
using System;
using Microsoft.Extensions.Logging;
using Com.Lego.Flipper.Windows.Content;

namespace Com.Lego.Flipper.Windows.Controllers
{
    [ApiController]
    public class ContentController : Controller
    {
        private readonly ILogger<ContentController> _logger;
        private readonly IContentService _contentService;

        public ContentController(ILogger<ContentController> logger, IContentService contentService)
        {
            _logger = logger;
            _contentService = contentService;
        }

        [HttpPost]
        [EnableCors("open")]
        [Route("/content/tmp/{tmpId}/{*path}")]
        public async Task<IActionResult> HandleTmpSave(string tmpId, string path, [FromForm] IFormFile file)
        {
            try
            {
                // The stream is disposed only after WriteTmpResource finishes, so the service must
                // finish reading it before it returns. A request with no file part throws here and
                // also gets 500.
                using (Stream fileStream = file.OpenReadStream())
                {
                    await _contentService.WriteTmpResource(tmpId, path, fileStream);
                }

                return this.Ok();
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "Failed to store tmp content");
                return this.StatusCode(500);
            }
        }
    }
}

/*
 * Serves project storage over HTTP. A POST stores an uploaded project through the project service,
 * and a GET returns one asset of a project, chosen by the prefix of the optional file segment.
 * Save calls run on the thread pool, while reads write straight into the response body, so content
 * types are set before the body is written.
 */
using System.Threading.Tasks;
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.Logging;
using Com.Lego.Flipper.Windows.Projects;

namespace Com.Lego.Flipper.Windows.Controllers
{
    [ApiController]
    public class ProjectController : Controller
    {
        private readonly IProjectService _projectHandler;
        private readonly ILogger<ProjectController> _logger;

        public ProjectController(IProjectService projectHandler, ILogger<ProjectController> logger)
        {
            _projectHandler = projectHandler;
            _logger = logger;
        }

        [HttpPost]
        [EnableCors("open")]
        [Route("/projects/{key}")]
        public async Task<IActionResult> HandleProjectsSaveAsync(string key, [FromForm] string name, [FromForm] string path, [FromForm] IFormFile file)
        {
            try
            {
                using (var fileStream = file.OpenReadStream())
                {
                    // A path field selects SaveAs, whose resulting path is returned as JSON {path:
                    // ...}; without it, the name field goes to Save and an empty 200 is returned.
                    // The stream stays open until the Task.Run work ends, because that work is
                    // awaited inside the using block.
                    if(path != null)
                    {
                        var outputPath = await Task.Run(() => _projectHandler.SaveAs(key, path, fileStream));
                        return Json(new {path = outputPath});
                    }
                    else
                    {
                        await Task.Run(() => _projectHandler.Save(key, name, fileStream));
                        return this.Ok();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error saving project");
                return this.StatusCode(500);
            }
        }

        [HttpGet]
        [EnableCors("open")]
        [Route("/projects/{key}/{file?}")]
        public async Task<IActionResult> HandleProjectAssetsAsync(string key, string file)
        {
            // A missing segment becomes empty, which matches no prefix and falls through to the
            // whole-project download. Matching is by prefix, so for example manifest.json takes
            // the manifest branch.
            file = file ?? string.Empty;

            if(file.StartsWith("icon"))
            {
                return this.Content(_projectHandler.GetIcon(key), "image/svg+xml");
            }
            else if(file.StartsWith("manifest"))
            {
                _logger.LogDebug($"Loading manifest for {key} ({file})");
                return this.Content(_projectHandler.GetManifest(key), "application/json");
            }
            else if(file.StartsWith("scratch"))
            {
                // Headers go out with the first body write, so the content type must be set before
                // the program is streamed.
                this.Response.ContentType = "application/zip";
                await _projectHandler.GetProgramAsync(key, this.Response.Body);
                return new EmptyResult();
            }
            else if(file.StartsWith("projectbody"))
            {
                this.Response.ContentType = "application/zip";
                await _projectHandler.GetProgramAsync(key, this.Response.Body);
                return new EmptyResult();
            }
            else // default fallthrough
            {
                this.Response.ContentType = "application/octet-stream";
                // ZipArchive writes the zip into the response synchronously.
                this.HttpContext.Features.Get<IHttpBodyControlFeature>().AllowSynchronousIO = true;
                await _projectHandler.GetProjectAsync(key, this.Response.Body);
                return new EmptyResult();
            }
        }
    }
}

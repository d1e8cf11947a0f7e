/*
 * Serves flow definitions to an authenticated caller. It can show one definition together with a
 * DOT graph rendering of it, page or keyword-search definitions of a single area, and upload a new
 * definition as a JSON file. These actions add no policy of their own beyond the class-level
 * Authorize.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using FenbeRen.Reviews.Core;
using FenbeRen.Reviews.Core.Definitions;
using FenbeRen.Reviews.WebApi.Auths;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.Shared;


using Microsoft.FSharp.Core;
using Itminus.FSharpExtensions;
using FenbeRen.Zero;
using Itminus.FunFlows.Definitions;

namespace FenbeRen.Reviews.WebApi.Controllers
{
    [ApiController]
    [Area("reviews")]
    [Route("api/[area]/[controller]/[action]")]
    [Authorize]
    public class ReviewDefinitionsController : ControllerBase
    {

        private readonly IFlowDotGraphRender _flowRender;
        private readonly IFlowDefinitionRepoEx _defRepo;
        private readonly IFlowDefinitionDesignerBiz _defBiz;
        private readonly IAuthorizationService _authZService;

        private readonly ILogger<ReviewDefinitionsController> _logger;
        public ReviewDefinitionsController(
            IFlowDotGraphRender flowRender,
            IFlowDefinitionRepoEx defRepo,
            IFlowDefinitionDesignerBiz defBiz,
            IAuthorizationService authZService,
            ILogger<ReviewDefinitionsController> logger)
        {
            _flowRender = flowRender;
            _defRepo = defRepo;
            _defBiz = defBiz;
            _authZService = authZService;
            _logger = logger;
        }

        /// <summary>
        /// Response model for Details: the stored definition plus its graph rendered as DOT text.
        /// </summary>
        public record FlowDefinitionDetails(FlowDefinition Definition, string DotGraph);
        [HttpGet]
        public async Task<Resp<FlowDefinitionDetails>> Details(string id)
        {
            var def = await _defRepo.FindAsync(id);
            if (def is null)
            {
                var err = ErrorInfo.MakeNew("404", "指定的流程定义不存在（id=" + id + ")");
                return err.ToResp<FlowDefinitionDetails>();
            }
            else
            {
                // Only found definitions are rendered, and the DOT text is sent alongside the
                // definition itself.
                string dotGraph = _flowRender.ToDot(def, null);
                var detailViewModel = new FlowDefinitionDetails(def, dotGraph);
                return detailViewModel.ToSuccessfulResp();
            }
        }


        [HttpGet]
        public async Task<Resp<IList<FlowDefinition>>> Pages(int current, int pageSize, string id, string kind)
        {
            // Same defaults as other paged endpoints: zero means page 1 and 100 rows.
            if (current == 0) current = 1;
            if (pageSize == 0) pageSize = 100;
            var page = await _defRepo.PaginateAsync(current, pageSize, (q) =>
            {
                // This is the same area restriction as SearchByKeyword, so definitions outside
                // this area cannot be listed here even by exact id.
                q = q.Where(d => d.Area == "审批流");
                if (!string.IsNullOrEmpty(id))
                {
                    q = q.Where(d => d.Id == id);
                }
                if (!string.IsNullOrEmpty(kind))
                {
                    q = q.Where(d => d.Kind == kind);
                }

                q = q.OrderBy(d => d.Id);
                return q;
            });

            return page.ToPagedResp();

        }

        [HttpGet]
        public async Task<Resp<IList<FlowDefinition>>> SearchByKeyword(string keyword)
        {
            // Returns at most 50 definitions, with no paging.
            var defs = 
                await _defRepo.TopAsync(50, (q) =>
                {
                    //? 为了历史兼容，仅支持前端展示和操作 "审批流" 的流程;
                    q = q.Where(d => d.Area == "审批流");
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        // The keyword matches an exact Id or a substring of Kind, Code or
                        // DisplayName; Code is null-checked first. An empty keyword skips this
                        // filter and returns up to 50 definitions of the area.
                        q = q.Where(d => (d.Id == keyword)
                                       || d.Kind.Contains(keyword)
                                       || ( d.Code !=null && d.Code.Contains(keyword))
                                       || d.DisplayName.Contains(keyword)
                        );
                    }
                    return q;
                });
            return defs.ToSuccessfulResp();
        }


        [HttpPost]
        public async Task<Resp<FlowDefinition>> Upload(IFormFile json)
        {
            // Both using declarations dispose the stream and reader when the method ends; the
            // whole upload is read into one string before parsing.
            using var stream = json.OpenReadStream();
            using var reader = new System.IO.StreamReader(stream);
            var jsonStr = await reader.ReadToEndAsync();
            var resp = await _defBiz.UploadAsync(new Input_UploadFlowDefinition(jsonStr));
            // Only the error side is mapped into an ErrorInfo built from the business error; a
            // successful definition passes through unchanged.
            return resp.SelectError(e => ErrorInfo.MakeNew(e));
        }

    }
}

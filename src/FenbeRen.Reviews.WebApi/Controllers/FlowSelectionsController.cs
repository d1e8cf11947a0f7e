/*
 * Exposes admin-only HTTP endpoints to read, page, add, remove and update flow selections. Reads
 * go straight to the selection repository, while writes go through the business layer, which
 * returns either a result or an error. The controller logs that outcome and converts it to the
 * same response shape the client receives.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using FenbeRen.Reviews.Core;
using FenbeRen.Reviews.WebApi.Auths;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;

namespace FenbeRen.Reviews.WebApi.Controllers
{
    /// <summary>
    /// Actions are reached at api/reviews/FlowSelections/{action}; the class-level Authorize
    /// requires an authenticated caller, and each action also names its own policy string.
    /// </summary>
    [ApiController]
    [Area("reviews")]
    [Route("api/[area]/[controller]/[action]")]
    [Authorize]
    public class FlowSelectionsController : ControllerBase
    {

        private readonly IFlowSelectionRepo _selectionRepo;
        private readonly IFlowSelectionBiz _biz;
        private readonly IAuthorizationService _authZService;


        private readonly ILogger<FlowSelectionsController> _logger;
        public FlowSelectionsController(
            IFlowSelectionRepo selectionRepo,
            IFlowSelectionBiz biz,
            IAuthorizationService authZService,
            ILogger<FlowSelectionsController> logger
            )
        {
            _selectionRepo = selectionRepo;
            _biz = biz;
            _authZService = authZService;
            _logger = logger;
        }

        [HttpGet]
        [Authorize(Policy = "Choice: policy='Policy_SysAdmin' |  role='RootAdmin' ")]
        public async Task<Resp<FlowSelection>> Details(int id)
        {

            // A missing id query parameter binds to 0, so both cases are rejected as a field error
            // before the repository is queried.
            if (id == 0) return ErrorInfo.MakeFieldError("id", "id不可为空");

            var selection = await _selectionRepo.FindAsync(id);

            // A missing row is not thrown; it comes back as an error value with code "404" and the
            // requested id in the message.
            if (selection is null)
            {
                return ErrorInfo.MakeNew("404", $"指定的{nameof(FlowSelection)}不存在(id={id})");
            }
            else
            {
                return selection.ToSuccessfulResp();
            }

        }

        [HttpGet]
        [Authorize(Policy = "Choice: policy='Policy_SysAdmin' |  role='RootAdmin' ")]
        public async Task<PagedResp<FlowSelection>> Pages(int current, int pageSize, int? id, string code, string definitionId)
        {
            // Zero or omitted paging values fall back to page 1 and 100 rows, so ?pageSize=20
            // alone gives the first 20 rows; negative values are passed through unchanged.
            if (current == 0) current = 1;
            if (pageSize == 0) pageSize = 100;
            // The repository hands in its base query and pages whatever the lambda returns, so
            // every supplied filter is combined with AND.
            var page = await _selectionRepo.PaginateAsync(current, pageSize, (q) =>
            {
                if (id.HasValue)
                {
                    q = q.Where(d => d.Id == id.Value);
                }

                if (!string.IsNullOrEmpty(code))
                {
                    // Code is matched by substring, while id and definitionId must match exactly.
                    q = q.Where(d => d.Code.Contains(code));
                }

                if (!string.IsNullOrEmpty(definitionId))
                {
                    q = q.Where(d => d.DefinitionId == definitionId);
                }

                // Ordering by Id keeps page boundaries stable between requests, and AsSplitQuery
                // makes EF Core load the included Definition rows in a separate SQL query.
                q = q.Include(d => d.Definition).OrderBy(d => d.Id).AsSplitQuery();

                return q;
            });

            return page.ToPagedResp();
        }

        [HttpPost]
        [Authorize(Policy = "Choice: policy='Policy_SysAdmin' |  role='RootAdmin' ")]
        public async Task<Resp<FlowSelection>> Add([FromBody] Input_NewFlowSelction input)
        {
            var resp = await _biz.AddAsync(input);
            if (resp.IsError)
            {
                var err = resp.ErrorValue;
                // No selection exists on failure, so the log identifies the attempt by the input's
                // SelectionCode.
                _logger.LogInformation("【流程选定】新增选定发生错误：{errCode}，{errMsg}。Code={code}", err.Code, err.Message, input.SelectionCode);
            }
            else
            {
                var selection = resp.ResultValue;
                // The success log takes the definition id, display name and version from the
                // Definition navigation on the selection the business layer returned.
                var def = selection.Definition;
                _logger.LogInformation("【流程选定】新增选定成功：Code={code}, 流程定义={defId}(Name={defName},Version={defVer})", selection.Code, selection.Definition.Id, def.DisplayName, def.Version);

            }

            // Both branches return the business result through ToResp, so logging never changes
            // what the client receives.
            return resp.ToResp();

        }

        [HttpPost]
        [Authorize(Policy = "Choice: policy='Policy_SysAdmin' |  role='RootAdmin' ")]
        public async Task<Resp<FlowSelection>> Remove(int id)
        {
            var resp = await _biz.RemoveAsync(id);
            if (resp.IsError)
            {
                var err = resp.ErrorValue;
                // On failure the only identifier available is the id the caller sent.
                _logger.LogInformation("【流程选定】删除选定发生错误：{errCode}，{errMsg}。FlowSelectionId={id}", err.Code, err.Message, id);
            }
            else
            {
                var selection = resp.ResultValue;
                var def = selection.Definition;
                _logger.LogInformation("【流程选定】删除选定成功：Id={id},Code={code}, 流程定义={defId}(Name={defName},Version={defVer})", selection.Id, selection.Code, selection.Definition.Id, def.DisplayName, def.Version);

            }

            return resp.ToResp();
        }

        [HttpPost]
        [Authorize(Policy = "Choice: policy='Policy_SysAdmin' |  role='RootAdmin' ")]
        public async Task<Resp<FlowSelection>> Update([FromBody] Input_UpdateFlowSelectionById input)
        {
            var resp = await _biz.UpdateAsync(input);
            if (resp.IsError) {
                var err = resp.ErrorValue;
                // Failures are logged against input.SelectionId, since no updated selection was
                // returned.
                _logger.LogInformation("【流程选定】更新选定发生错误：{errCode}，{errMsg}。FlowSelectionId={id}", err.Code, err.Message, input.SelectionId);
            }else{
                var selection = resp.ResultValue;
                var def = selection.Definition;
                _logger.LogInformation("【流程选定】更新选定成功：Id={id},Code={code}, 流程定义={defId}(Name={defName},Version={defVer})", selection.Id, selection.Code, selection.Definition.Id, def.DisplayName, def.Version);
            }

            return resp.ToResp();

            
        }

    }
}

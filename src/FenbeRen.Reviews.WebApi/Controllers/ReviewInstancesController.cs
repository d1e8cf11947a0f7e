/*
 * Exposes HTTP endpoints for approval-flow instances: viewing one instance with a rendered graph,
 * listing them in pages, starting or resuming a flow, picking participants, finding users by role,
 * and the pass, fail and return review actions. The write actions run their work through
 * `_executor.ExecuteAsync` as a lambda returning an F# Result, then convert that Result into a
 * `Resp`. Every review action follows the same chain: `ValidatePermissionAsync` loads the instance
 * and authorizes the caller, a check confirms the instance is blocked on the named node, and
 * `SignalAsync` resumes the "等待审核" wait with the serialized opinion. Each step in a `SelectMany`
 * chain runs only if the previous one succeeded. Caller identity comes from `GetStdUserId` and
 * `GetStdUserName`, and falls back to empty strings.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FSharp.Core;
using Itminus.FSharpExtensions;
using FenbeRen.Zero;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.Shared;
using FenbeRen.One.WebApi.Utils;
using Itminus.FunFlows.Flows;
using Itminus.FunFlows.Storages;
using Itminus.FunFlows.Definitions;
using Microsoft.Extensions.Logging;
using FenbeRen.Reviews.Core;
using FenbeRen.Reviews.Core.Instances;
using FenbeRen.Reviews.Core.Definitions;
using FenbeRen.Reviews.Core.Funs;
using Itminus.FunFlows;
using Microsoft.AspNetCore.Http.Features;
using System.ComponentModel.DataAnnotations;
using FenbeRen.One.Users;
using FenbeRen.One;
using Newtonsoft.Json.Linq;

namespace FenbeRen.Reviews.WebApi.Controllers;

/// <summary>
/// 审核实例控制器
/// </summary>
[ApiController]
[Area("reviews")]
[Route("api/[area]/[controller]/[action]")]
[Authorize]
public class ReviewInstancesController : ControllerBase
{
    /// <summary>
    /// Runs the Result-returning work of `SubmitAsync`, `ChooseParticipantsAsync`, `PassAsync`,
    /// `FailAsync` and `ReturnAsync`; the read endpoints do not use it.
    /// </summary>
    private readonly ITransactionalExecutor _executor;
    /// <summary>
    /// Plain lookup by id, used by `ChooseParticipantsAsync` and by `ValidatePermissionAsync`
    /// through the review actions.
    /// </summary>
    private readonly IFlowInstanceRepo _instanceRepo;
    /// <summary>
    /// Used to resolve the graph renderer per call and passed into `SignalAsync` so the invoked
    /// flow can resolve its own services.
    /// </summary>
    private readonly IServiceProvider _sp;
    /// <summary>
    /// Used only in `ValidatePermissionAsync` to run the named policy against the current node's
    /// candidate ids.
    /// </summary>
    private readonly IAuthorizationService _authSvc;
    /// <summary>
    /// Supplies the nullable `FindAsync` and `PaginateAsync` used by `DetailsAsync` and
    /// `PagesAsync`, unlike the plain `_instanceRepo`.
    /// </summary>
    private readonly IReviewFlowInstanceRepoEx _instRepoEx;
    private readonly IFlowDefinitionRepoEx _defRepoEx;
    private readonly IReviewFlowInstanceBiz _instanceBiz;
    private readonly IFlowInvoker _flowInvoker;
    private readonly IUserRepo _userRepo;
    private readonly ILogger<ReviewInstancesController> _logger;

    public ReviewInstancesController(
        ITransactionalExecutor executor,
        IFlowInstanceRepo instanceRepo,
        IServiceProvider sp,
        IAuthorizationService authSvc,
        IFlowInvoker flowInvoker,
        IReviewFlowInstanceRepoEx flowInstanceRepoEx,
        IFlowDefinitionRepoEx defRepoEx,
        IReviewFlowInstanceBiz instanceBiz,
        IUserRepo userRepo,
        ILogger<ReviewInstancesController> logger
    )
    {
        _authSvc = authSvc;
        _executor = executor;
        _instanceRepo = instanceRepo;
        _sp = sp;
        _flowInvoker = flowInvoker;
        _instRepoEx = flowInstanceRepoEx;
        _defRepoEx = defRepoEx;
        _instanceBiz = instanceBiz;
        _userRepo = userRepo;
        _logger = logger;
    }

    /// <summary>
    /// 流程实例详情
    /// </summary>
    [HttpGet]
    public async Task<Resp<FlowInstanceDetails>> DetailsAsync(string id)
    {
        // Resolved at call time; `GetRequiredService` throws if no renderer is registered, so the
        // request fails before any lookup runs.
        var render = _sp.GetRequiredService<IFlowDotGraphRender>();
        // A missing instance stops the chain with a 404 and the definition lookup never runs.
        // Otherwise the instance's `DefinitionId` is looked up, with its own 404 message naming
        // that id. The found pair is rendered to dot text and wrapped in `FlowInstanceDetails`
        // together with the instance.
        return await _instRepoEx.FindAsync(id).MapNullableToResult(() => ErrorInfo.MakeNew("404", "找不到指定条件的流程实例"))
                        .SelectMany(
                            instance => _defRepoEx.FindAsync(instance.DefinitionId).MapNullableToResult(() => ErrorInfo.MakeNew("404", $"找不到指定条件的流程定义(流程定义={instance.DefinitionId}）")),
                            (instance, definition) => (instance, definition)
                        ).Select(b => (b, dotGraph: render.ToDot(b.definition, b.instance)))
                         .Select(b => new FlowInstanceDetails(b.b.instance, b.dotGraph));
    }

    /// <summary>
    /// 分页查询审核流程实例
    /// </summary>
    /// <param name="current">页码（大于1的整数）</param>
    /// <param name="pageSize">每页数量（1～100的整数）</param>
    /// <param name="executionStatus">流程执行状态，可选</param>
    /// <param name="definitionVersion">流程定义版本，可选</param>
    /// <param name="definitionKind">流程定义类型，可选</param>
    /// <param name="definitionName">流程定义名称，可选</param>
    [HttpGet]
    public async Task<PagedResp<FlowInstance>> PagesAsync(int current, int pageSize, FlowStatus? executionStatus, string? definitionVersion, string? definitionKind, string? definitionName)
    {
        // 约束当前页码和分页大小
        current = current < 1 ? 1 : current;
        // The page number and page size are clamped rather than rejected. For example, current=-3
        // becomes 1, pageSize=0 becomes 1 and pageSize=250 becomes 100.
        pageSize = pageSize < 1 ? 1 : pageSize;
        pageSize = pageSize > 100 ? 100 : pageSize;
        return (await _instRepoEx.PaginateAsync(
            current, pageSize,
            // 检索条件（仅查找审批流流程，忽略其他类型）
            q =>
            {
                // Applied before every optional filter, so instances from any other
                // `DefinitionArea` can never appear in a page.
                q = q.Where(f => f.DefinitionArea == "审批流");
                // A null status adds no condition, so every status matches.
                if (executionStatus.HasValue)
                {
                    q = q.Where(f => f.ExecutionStatus == executionStatus);
                }
                if (!string.IsNullOrEmpty(definitionVersion))
                {
                    // Substring match, so "1" finds versions "1.0" and "2.1". A null or empty
                    // argument skips the condition entirely.
                    q = q.Where(f => f.DefinitionVersion.Contains(definitionVersion));
                }
                if (!string.IsNullOrEmpty(definitionKind))
                {
                    q = q.Where(f => f.DefinitionKind.Contains(definitionKind));
                }
                if (!string.IsNullOrEmpty(definitionName))
                {
                    q = q.Where(f => f.DefinitionName.Contains(definitionName));
                }
                // A fixed order by `Id` keeps page boundaries stable between requests, so
                // consecutive pages neither overlap nor skip rows.
                return q.OrderBy(i => i.Id);
            }))
        .ToPagedResp();
    }

    /// <summary>
    /// 以指定流程的方式，开始执行流程
    /// </summary>
    /// <param name="definitionId">流程定义Id</param>
    /// <param name="docKind">（业务信息）单据类型</param>
    /// <param name="docCode">（业务信息）单据编码</param>
    /// <param name="instanceId">（可选）流程Id。其为非空时，将触发已有流程。否则触发新流程</param>
    /// <param name="participants">节点参与者（key：审核节点Id，value：审批节点的审批者id）</param>
    [HttpPost]
    public async Task<Resp<IEnumerable<FlowInvocationRecord>>> SubmitAsync(
        [FromQuery] string definitionId, [FromQuery] string? docKind, [FromQuery] string? docCode, [FromQuery] string? instanceId,
        [FromBody] IDictionary<string, IList<string>> participants)
    {
        // Only emptiness is checked here; whether the definition actually exists is left to
        // `_instanceBiz.SubmitAsync`.
        if (string.IsNullOrEmpty(definitionId))
        {
            var err = ErrorInfo.MakeNew("404", $"指定的流程定义不存在(DefinitionId={definitionId})");
            return err.ToResp<IEnumerable<FlowInvocationRecord>>();
        }
        // Missing claims become empty strings, so `author` always exists even when its id or name
        // is empty.
        var userId = HttpContext.GetStdUserId() ?? string.Empty;
        var userName = HttpContext.GetStdUserName() ?? string.Empty;
        var author = new Participant(userId, userName);
        // Structured-log placeholders bind by position, so `{defName}` receives `definitionId`.
        _logger.LogInformation("收到启动流程提交请求，流程定义={defName}，流程实例={instanceId}，用户Id={userId}，用户名={userName}",
            definitionId, instanceId, userId, userName);
        // The `IDomainErr` error type from the business call passes through unchanged; `ToResp`
        // below turns either outcome into the response.
        var result = await _executor.ExecuteAsync<IEnumerable<FlowInvocationRecord>, IDomainErr>(async () =>
            {
                return await _instanceBiz.SubmitAsync(new Input_SubmitReviewFlows_ByDefinitionId(definitionId, docKind, docCode, instanceId, author, participants));
            });
        return result.ToResp<IEnumerable<FlowInvocationRecord>>();
    }

    /// <summary>
    /// 搜索拥有指定角色之一的用户
    /// </summary>
    /// <param name="roles">角色名列表。如["员工","HRBP"]</param>
    [HttpPost]
    public async Task<Resp<IList<UserIdName>>> SearchUsersByRolesAsync([FromBody] string[] roles)
    {
        // The roles array is passed as given. Each user is reduced to its id and name, and the
        // response is always successful, even when no user matches.
        var users = await _userRepo.SearchUsersByRolesAsync(roles);
        IList<UserIdName> userIdNameList = users.Select(u => UserIdName.New(u)).ToList();
        return userIdNameList.ToSuccessfulResp();
    }

    /// <summary>
    /// 动态设置流程参数环节
    /// </summary>
    /// <param name="definitionId">流程定义Id</param>
    /// <param name="instanceId">流程实例Id</param>
    /// <param name="participants">审核者Id列表</param>
    [HttpPost]
    public async Task<Resp<IEnumerable<FlowInvocationRecord>>> ChooseParticipantsAsync(
        [FromQuery] string definitionId, [FromQuery] string instanceId, [FromBody] IList<string> participants
    )
    {
        // Only `definitionId` is checked here; an unknown `instanceId` is caught by the lookup
        // below.
        if (string.IsNullOrEmpty(definitionId))
        {
            var err = ErrorInfo.MakeNew("404", "DefinitionId不可为空");
            return err.ToResp<IEnumerable<FlowInvocationRecord>>();
        }
        // The instance is loaded outside the executor because role validation below needs it
        // before any flow work starts.
        var instance = await _instanceRepo.GetByIdAsync(instanceId);
        if (instance is null)
        {
            var err = ErrorInfo.MakeNew("404", $"指定的流程实例不存在(id={instanceId})");
            // `ErrorInfo` is returned directly, relying on its implicit conversion to `Resp`.
            return err;
        }
        // Rejected participant lists return the domain error converted by `ToErrorInfo`, and no
        // work reaches the executor.
        var r = await _instanceBiz.ValidateInputParticipantRolesAsync(instance, participants);
        if (r.IsError)
        {
            return r.ErrorValue.ToErrorInfo();
        }
        // 获取用户信息
        var userId = HttpContext.GetStdUserId() ?? string.Empty;
        var userName = HttpContext.GetStdUserName() ?? string.Empty;
        var author = new Participant(userId, userName);
        _logger.LogInformation("收到设定流程参与人提交请求，流程定义={defName}，流程实例={instanceId}，用户Id={userId}，用户名={userName}",
            definitionId, instanceId, userId, userName);
        // 以此方式，向内部环节回传信息。
        var result = await _executor.ExecuteAsync<IEnumerable<FlowInvocationRecord>, IDomainErr>(async () =>
            {
                // Both ids come from the query string and are packed as given with the participant
                // list.
                var inputArgs = new Input_ChooseReviewParticipants(definitionId, instanceId, participants);
                return await _instanceBiz.ChooseCandicates(inputArgs);
            });
        return result.ToResp<IEnumerable<FlowInvocationRecord>>();
    }

    /// <summary>
    /// 流程-> 审核通过
    /// </summary>
    [HttpPost]
    public async Task<Resp<ReviewDescription>> PassAsync([FromBody] Input_PassFunNode input)
    {
        // The opinion is stamped with the current UTC time and the caller's identity before any
        // check runs. It travels as the signal payload, and its subtype (`Pass`, `Fail` or
        // `Return`) is what separates the three review actions.
        var opinion = new ReviewOpinion.Pass()
        {
            Comment = input.Comment ?? string.Empty,
            ReviewedAt = DateTimeOffset.UtcNow,
            ReviewerId = HttpContext.GetStdUserId() ?? string.Empty,
            ReviewerName = HttpContext.GetStdUserName() ?? string.Empty
        };
        // Logged on receipt, before permission and node checks, so rejected attempts are recorded
        // too.
        _logger.LogInformation("收到流程节点通过请求，流程实例={instanceId}，审核者={User}（id={UserId}）", input.InstanceId, opinion.ReviewerName, opinion.ReviewerId);
        var result = await _executor.ExecuteAsync<ReviewDescription, ErrorInfo>(async () =>
        {
            // Permission is judged on the candidates of the instance's first blocking node.
            // `MustTrue` then requires `input.FunId` to be among the blockings, and its unit value
            // is dropped. The signal's exception becomes an `ErrorInfo` naming `FunId`, and
            // success pairs `FunId` with the invocation record.
            return await ValidatePermissionAsync(_instanceRepo, input.InstanceId)
            .SelectMany(
                instance => instance.Blockings.ContainsKey(input.FunId).MustTrue(() => ErrorInfo.MakeNew($"流程(id={instance.Id})并未等待{input.FunId}")).ToTask(),
                (instance, unit) => new { instance, unit }
            ).SelectMany(
                _ => _flowInvoker.SignalAsync(_sp, input.InstanceId, "等待审核", JToken.FromObject(opinion))
                     .SelectError(ex => ErrorInfo.MakeNew($"{input.FunId}节点审批失败。{ex.ToString()}")),
                (_, record) => new ReviewDescription(input.FunId, record)
            );
        });
        // Both outcomes are logged at Information level; the Result itself is returned unchanged
        // through its implicit conversion to `Resp`.
        if (result.IsOk)
        {
            var description = result.ResultValue;
            _logger.LogInformation("流程节点({funId})通过处理成功，流程实例={instanceId}，审核者={User}（id={UserId}）", description.FunId, input.InstanceId, opinion.ReviewerName, opinion.ReviewerId);
        }
        else
        {
            var err = result.ErrorValue;
            _logger.LogInformation("流程节点通过处理失败：{err}，流程实例={instanceId}，审核者={User}（id={UserId}）", err.ToString(), input.InstanceId, opinion.ReviewerName, opinion.ReviewerId);
        }
        return result;
    }

    /// <summary>
    /// 流程-> 审核拒绝
    /// </summary>
    [HttpPost]
    public async Task<Resp<ReviewDescription>> FailAsync([FromBody] Input_FailFunNode input)
    {
        // Same pipeline as `PassAsync`; only the opinion subtype and the log wording differ.
        var opinion = new ReviewOpinion.Fail()
        {
            Comment = input.Comment ?? string.Empty,
            ReviewedAt = DateTimeOffset.UtcNow,
            ReviewerId = HttpContext.GetStdUserId() ?? string.Empty,
            ReviewerName = HttpContext.GetStdUserName() ?? string.Empty
        };
        _logger.LogInformation("收到流程节点否决请求，流程实例={instanceId}，审核者={User}（id={UserId}）", input.InstanceId, opinion.ReviewerName, opinion.ReviewerId);
        // Any failure from the permission check, the blocking check or the signal is captured in
        // `result`, and the flow is not resumed.
        var result = await _executor.ExecuteAsync<ReviewDescription, ErrorInfo>(async () =>
        {
            return await ValidatePermissionAsync(_instanceRepo, input.InstanceId)
            .SelectMany(
                instance => instance.Blockings.ContainsKey(input.FunId).MustTrue(() => ErrorInfo.MakeNew($"流程(id={instance.Id})并未等待{input.FunId}")).ToTask(),
                (instance, unit) => new { instance, unit }
            ).SelectMany(
                _ => _flowInvoker.SignalAsync(_sp, input.InstanceId, "等待审核", JToken.FromObject(opinion))
                     .SelectError(ex => ErrorInfo.MakeNew($"{input.FunId}节点审批失败。{ex.ToString()}")),
                (_, record) => new ReviewDescription(input.FunId, record)
            );
        });
        // Success logs the node id carried by the returned `ReviewDescription`, which is the
        // requested `FunId`.
        if (result.IsOk)
        {
            var description = result.ResultValue;
            _logger.LogInformation("流程节点({funId})否决处理成功，流程实例={instanceId}，审核者={User}（id={UserId}）", description.FunId, input.InstanceId, opinion.ReviewerName, opinion.ReviewerId);
        }
        else
        {
            var err = result.ErrorValue;
            _logger.LogInformation("流程节点否决处理失败：{err}，流程实例={instanceId}，审核者={User}（id={UserId}）", err.ToString(), input.InstanceId, opinion.ReviewerName, opinion.ReviewerId);
        }
        return result;
    }

    /// <summary>
    /// 流程-> 退回
    /// </summary>
    [HttpPost]
    public async Task<Resp<ReviewDescription>> ReturnAsync([FromBody] Input_ReturnFunNode input)
    {
        // `FunId` on the opinion is the destination node `TargetFunId`. The node being left is
        // `FromFunId`, which is what the blocking check and the returned description use.
        var opinion = new ReviewOpinion.Return()
        {
            Comment = input.Comment ?? string.Empty,
            ReviewedAt = DateTimeOffset.UtcNow,
            ReviewerId = HttpContext.GetStdUserId() ?? string.Empty,
            ReviewerName = HttpContext.GetStdUserName() ?? string.Empty,
            FunId = input.TargetFunId
        };
        _logger.LogInformation("收到流程节点退回请求，流程实例={instanceId}，退回节点Id={funId}，审核者={User}（id={UserId}）", input.InstanceId, opinion.FunId, opinion.ReviewerName, opinion.ReviewerId);
        // Runs the same three steps as `PassAsync`: permission check, blocking check, then signal.
        var result = await _executor.ExecuteAsync<ReviewDescription, ErrorInfo>(async () =>
        {
            return await ValidatePermissionAsync(_instanceRepo, input.InstanceId)
            .SelectMany(
                instance => instance.Blockings.ContainsKey(input.FromFunId).MustTrue(() => ErrorInfo.MakeNew($"流程(id={instance.Id})并未等待{input.FromFunId}")).ToTask(),
                (instance, unit) => new { instance, unit }
            ).SelectMany(
                _ => _flowInvoker.SignalAsync(_sp, input.InstanceId, "等待审核", JToken.FromObject(opinion))
                     .SelectError(ex => ErrorInfo.MakeNew($"{input.FromFunId}节点审批失败。{ex.ToString()}")),
                (_, record) => new ReviewDescription(input.FromFunId, record)
            );
        });
        // Success and failure are both logged with the reviewer and instance before the response
        // is built.
        if (result.IsOk)
        {
            var description = result.ResultValue;
            _logger.LogInformation("流程节点({funId})退回处理成功，流程实例={instanceId}，审核者={User}（id={UserId}）", description.FunId, input.InstanceId, opinion.ReviewerName, opinion.ReviewerId);
        }
        else
        {
            var err = result.ErrorValue;
            _logger.LogInformation("流程节点退回处理失败：{err}，流程实例={instanceId}，审核者={User}（id={UserId}）", err.ToString(), input.InstanceId, opinion.ReviewerName, opinion.ReviewerId);
        }
        // Unlike pass and fail, the error is re-created from its own `ToString` text, with a fixed
        // literal used if that text is null.
        return result.SelectError(e => ErrorInfo.MakeNew(e.ToString() ?? "Shit happens"));
    }

    /// <summary>
    /// 验证当前操作用户是否为流程参与人。
    /// </summary>
    [NonAction]
    private async Task<FSharpResult<FlowInstance, ErrorInfo>> ValidatePermissionAsync(IFlowInstanceRepo instanceRepo, string instanceId)
    {
        // 1. 权限：找到申请人、及当前审核者列表
        var instance = await instanceRepo.GetByIdAsync(instanceId);
        // - 不存在判断
        if (instance is null)
        {
            // A missing instance yields a 404-coded error, which stops the caller's `SelectMany`
            // chain.
            var err = ErrorInfo.MakeNew("404", $"找不到对应的流程实例(id={instanceId})");
            return FSharpResultFactory.ToErrResult<FlowInstance, ErrorInfo>(err);
        }
        // Takes whichever blocking key enumerates first. No blockings gives null, which becomes an
        // error without a status code.
        var funId = instance.Blockings.Select(b => b.Key).FirstOrDefault();
        if (funId is null)
        {
            var err = ErrorInfo.MakeNew("流程当前无阻塞节点");
            return FSharpResultFactory.ToErrResult<FlowInstance, ErrorInfo>(err);
        }
        // The candidate user ids of that node are the resource handed to the named authorization
        // policy.
        var candicates = instance.GetCurrentCandicates(funId);
        var candicateIds = candicates.Select(c => c.UserId).ToList();
        // - 当前用户权限认证
        var authResult = await _authSvc.AuthorizeAsync(this.User, candicateIds, "Policy_Admin_ApiKeyAuth_Or_SameUser_CookieAuth");
        // On failure, the 403 message lists the node id and the candidate names joined by "|", for
        // example "A|B".
        if (!authResult.Succeeded)
        {
            var candicateNames = candicates.Select(c => c.UserName).ToList();
            var err = ErrorInfo.MakeNew("403", $"无权访问该流程节点。当前节点(Id={funId})审核人：" + string.Join("|", candicateNames));
            return FSharpResultFactory.ToErrResult<FlowInstance, ErrorInfo>(err);
        }
        // The loaded instance is returned so the review actions can run their blocking check on it
        // without loading it again.
        return FSharpResultFactory.ToOkResult<FlowInstance, ErrorInfo>(instance);
    }
}

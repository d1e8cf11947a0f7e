/*
 * Keeps review flow instances, whose Blockings and Data are stored as JSON, and moves them forward
 * through the flow invoker. Data["Participants"] is a JSON object that maps each fun id to an
 * array of participants. SubmitFun and ReviewFun write it through KeepCandicates and read it
 * through GetCurrentCandicates. ReviewFlowInstanceBiz turns user ids into participants, starts a
 * new instance or reuses an existing one, and sends the signals those funs wait for. Failures come
 * back as ErrorInfo with a status-style code such as "404".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Itminus.FunFlows;
using Itminus.FunFlows.Flows;
using Itminus.FunFlows.Storages;
using FenbeRen.One.Users;
using FenbeRen.Reviews.Core.Definitions;
using FenbeRen.Reviews.Core.Funs;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.DAL;
using Records = System.Collections.Generic.IEnumerable<Itminus.FunFlows.Flows.FlowInvocationRecord>;

namespace FenbeRen.Reviews.Core.Instances;

public record FlowInstanceDetails(FlowInstance Instance, string DotGraph);

public record ReviewDescription(string FunId, IList<FlowInvocationRecord> Records);

public record Input_SubmitReviewFlows_ByDefinitionId(string DefinitionId, string? DocKind, string? DocCode, string? InstanceId, Participant Author, IDictionary<string, IList<string>> Participants);

public record Input_ChooseReviewParticipants(string DefinitionId, string InstanceId, IList<string> Participants);

public record Input_PassFunNode(string InstanceId, string FunId, string? Comment);

public record Input_FailFunNode(string InstanceId, string FunId, string? Comment);

public record Input_ReturnFunNode(string InstanceId, string FromFunId, string TargetFunId, string? Comment);

public static class FlowInstanceExtensions
{
    /// <summary>The participants kept in Data for that fun.</summary>
    public static IList<Participant> GetCurrentCandicates(this FlowInstance instance, string funId) =>
        instance.Data["Participants"]?[funId]?.ToObject<List<Participant>>() ?? [];

    /// <summary>
    /// Creates the Participants object on first use and replaces any earlier entry for that fun, so
    /// choosing reviewers twice keeps only the last choice.
    /// </summary>
    public static void KeepCandicates(this FlowInstance instance, string funId, JToken participants) =>
        ((JObject)(instance.Data["Participants"] ??= new JObject()))[funId] = participants;
}

public interface IReviewFlowInstanceRepoEx : IRepo<FlowInstance, string>, IFlowInstanceRepo;

public class ReviewFlowInstanceRepo(ZeroDbContext db) : Repo<FlowInstance, string>(db), IReviewFlowInstanceRepoEx
{
    /// <summary>
    /// Primary-key lookup; returns null when no instance has that id.
    /// </summary>
    public Task<FlowInstance?> GetByIdAsync(string id) => FindAsync(id);
}

public class FlowInstanceEntityTypeConfiguration : IEntityTypeConfiguration<FlowInstance>
{
    public void Configure(EntityTypeBuilder<FlowInstance> builder)
    {
        builder.Property(i => i.Blockings).HasJsonConversion();
        builder.Property(i => i.Data).HasJsonConversion();
    }
}

public interface IReviewFlowInstanceBiz
{
    Task<FSharpResult<Records, IDomainErr>> SubmitAsync(Input_SubmitReviewFlows_ByDefinitionId input);
    Task<FSharpResult<Unit, IDomainErr>> ValidateInputParticipantRolesAsync(FlowInstance instance, IList<string> participantIds);
    Task<FSharpResult<Records, IDomainErr>> ChooseCandicates(Input_ChooseReviewParticipants input);
}

public class ReviewFlowInstanceBiz(IServiceProvider sp, IFlowInvoker invoker, IFlowDefinitionRepoEx defRepo, IReviewFlowInstanceRepoEx instanceRepo, IUserRepo userRepo)
    : IReviewFlowInstanceBiz
{
    public async Task<FSharpResult<Records, IDomainErr>> SubmitAsync(Input_SubmitReviewFlows_ByDefinitionId input)
    {
        var definition = await defRepo.FindAsync(input.DefinitionId);
        if (definition is null) return Error<Records>("404", $"指定的流程定义不存在(DefinitionId={input.DefinitionId})");
        var participants = new JObject();
        // Every listed user must exist. One unknown id under any fun aborts the whole submit
        // before an instance is started.
        foreach (var (funId, ids) in input.Participants)
        {
            if (await FindParticipantsAsync(ids) is not { } found) return Error<Records>("404", $"节点{funId}的参与人不存在");
            participants[funId] = JToken.FromObject(found);
        }
        Records records = [];
        var instanceId = input.InstanceId;
        if (string.IsNullOrEmpty(instanceId))
        {
            // A new instance starts with DocKind, DocCode and Author in its data. Its id is read
            // from the first record the start returns.
            var started = await invoker.StartAsync(sp, definition, JObject.FromObject(new { input.DocKind, input.DocCode, input.Author }));
            if (started.IsError) return Error<Records>("400", started.ErrorValue);
            records = started.ResultValue;
            instanceId = started.ResultValue[0].InstanceId;
        }
        else if ((await instanceRepo.FindAsync(instanceId))?.DefinitionId != definition.Id)
            return Error<Records>("404", $"指定的流程实例不存在(id={instanceId}, DefinitionId={definition.Id})");
        // Sends the "等待提交" signal that SubmitFun waits for, with a payload that maps each fun id
        // to its participants, which SubmitFun keeps per fun. The records from the start and from
        // the signal are returned together.
        var signalled = await invoker.SignalAsync(sp, instanceId, "等待提交", participants);
        return signalled.IsOk
            ? FSharpResult<Records, IDomainErr>.NewOk(records.Concat(signalled.ResultValue).ToList())
            : Error<Records>("400", signalled.ErrorValue);
    }

    public async Task<FSharpResult<Unit, IDomainErr>> ValidateInputParticipantRolesAsync(FlowInstance instance, IList<string> participantIds)
    {
        // Only the first blocked fun is checked. If there is no blocking, or the definition or the
        // fun cannot be found, the result is a 400 error.
        var funId = instance.Blockings.Keys.FirstOrDefault();
        var fun = (await defRepo.FindAsync(instance.DefinitionId))?.Funs.FirstOrDefault(f => f.Id == funId);
        if (fun is null) return Error<Unit>("400", $"流程(id={instance.Id})当前无阻塞节点");
        // The fun's Roles arg lists the accepted roles. When it gives null the list is empty, and
        // any participant then fails with 403. An empty participant list passes.
        var roles = fun.Args["Roles"]?.ToObject<string[]>() ?? [];
        foreach (var id in participantIds)
        {
            if (await userRepo.FindAsync(id) is not { } user) return Error<Unit>("404", $"用户不存在(id={id})");
            if (!user.Roles.Intersect(roles).Any()) return Error<Unit>("403", $"用户{user.Name}不具备节点{fun.Id}所需的角色：{string.Join("|", roles)}");
        }
        // F# unit is null on the .NET side, so this returns Ok ().
        return FSharpResult<Unit, IDomainErr>.NewOk(null!);
    }

    public async Task<FSharpResult<Records, IDomainErr>> ChooseCandicates(Input_ChooseReviewParticipants input)
    {
        // Sends the "等待选择审核人" signal. ReviewFun stores these participants under its own fun id and
        // then waits for opinions.
        if (await FindParticipantsAsync(input.Participants) is not { } found) return Error<Records>("404", "参与人不存在");
        var signalled = await invoker.SignalAsync(sp, input.InstanceId, "等待选择审核人", JToken.FromObject(found));
        return signalled.IsOk
            ? FSharpResult<Records, IDomainErr>.NewOk(signalled.ResultValue)
            : Error<Records>("400", signalled.ErrorValue);
    }

    /// <summary>The users of those ids as participants; null when one is no user.</summary>
    private async Task<List<Participant>?> FindParticipantsAsync(IEnumerable<string> ids)
    {
        // Keeps the input order and any duplicates. An empty id list gives an empty list rather
        // than null, so it counts as found.
        var participants = new List<Participant>();
        foreach (var id in ids)
        {
            if (await userRepo.FindAsync(id) is not { } user) return null;
            participants.Add(new(user.Id, user.Name));
        }
        return participants;
    }

    /// <summary>
    /// Wraps the ErrorInfo as an IDomainErr so that every method here shares one error type.
    /// </summary>
    private static FSharpResult<T, IDomainErr> Error<T>(string code, string message) => FSharpResult<T, IDomainErr>.NewError(ErrorInfo.MakeNew(code, message));
}

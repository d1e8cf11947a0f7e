// Replacement for the maker's flow engine Itminus.FunFlows (not served): runs an instance's funs, resolved by Kind.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Itminus.FunFlows.Definitions;
using Itminus.FunFlows.Flows;
using Itminus.FunFlows.Storages;
using RunResult = Microsoft.FSharp.Core.FSharpResult<System.Collections.Generic.IList<Itminus.FunFlows.Flows.FlowInvocationRecord>, string>;

namespace Itminus.FunFlows;

/// <summary>What a fun asks of the engine: block on a signal, go to a fun (none: the flow is Completed), or end the flow.</summary>
public record FunStep(string? WaitFor = null, string? GoTo = null, FlowStatus? End = null);

/// <summary>A fun, registered as a keyed service under its Kind. Signal and payload are null when the flow enters it.</summary>
public interface IFun
{
    FunStep Invoke(FlowInstance instance, FunDefinition fun, string? signal, JToken? payload);
}

public interface IFlowInvoker
{
    Task<RunResult> StartAsync(IServiceProvider sp, FlowDefinition definition, JObject data);
    Task<RunResult> SignalAsync(IServiceProvider sp, string instanceId, string signal, JToken payload);
}

public class FlowInvoker : IFlowInvoker
{
    public async Task<RunResult> StartAsync(IServiceProvider sp, FlowDefinition definition, JObject data)
    {
        var instance = new FlowInstance
        {
            Id = Guid.NewGuid().ToString("N"),
            DefinitionId = definition.Id,
            DefinitionArea = definition.Area,
            DefinitionKind = definition.Kind,
            DefinitionName = definition.DisplayName,
            DefinitionVersion = definition.Version,
            Data = data,
        };
        await sp.GetRequiredService<IFlowInstanceRepo>().AddAsync(instance);
        return await RunAsync(sp, definition, instance, definition.Funs.FirstOrDefault()?.Id, null, null);
    }

    public async Task<RunResult> SignalAsync(IServiceProvider sp, string instanceId, string signal, JToken payload)
    {
        var instance = await sp.GetRequiredService<IFlowInstanceRepo>().GetByIdAsync(instanceId);
        if (instance is null) return Error($"流程实例不存在(id={instanceId})");
        var funId = instance.Blockings.FirstOrDefault(b => b.Value == signal).Key;
        if (funId is null) return Error($"流程实例(id={instanceId})并未等待{signal}");
        var definition = await sp.GetRequiredService<IFlowDefinitionRepo>().FindAsync(instance.DefinitionId);
        if (definition is null) return Error($"流程定义不存在(id={instance.DefinitionId})");
        instance.Blockings.Remove(funId);
        return await RunAsync(sp, definition, instance, funId, signal, payload);
    }

    private static async Task<RunResult> RunAsync(
        IServiceProvider sp, FlowDefinition definition, FlowInstance instance, string? funId, string? signal, JToken? payload)
    {
        var records = new List<FlowInvocationRecord>();
        do
        {
            var fun = definition.Funs.FirstOrDefault(f => f.Id == funId);
            if (fun is null) return Error($"流程定义(id={definition.Id})中不存在节点{funId}");
            var step = sp.GetRequiredKeyedService<IFun>(fun.Kind).Invoke(instance, fun, signal, payload);
            (signal, payload, funId) = (null, null, step.GoTo);
            if (step.WaitFor is not null) instance.Blockings[fun.Id] = step.WaitFor;
            instance.ExecutionStatus = step.WaitFor is not null ? FlowStatus.Blocked
                : step.End ?? (funId is null ? FlowStatus.Completed : FlowStatus.Running);
            records.Add(new(instance.Id, fun.Id, instance.ExecutionStatus));
        } while (instance.ExecutionStatus == FlowStatus.Running);
        await sp.GetRequiredService<IFlowInstanceRepo>().SaveAsync();
        return RunResult.NewOk(records);
    }

    private static RunResult Error(string message) => RunResult.NewError(message);
}

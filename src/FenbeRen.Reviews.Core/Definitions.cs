/*
 * Stores flow definitions, with each definition's Funs list saved as JSON text. New definitions
 * are uploaded as JSON and checked before they are saved. A definition can be rendered as Graphviz
 * DOT, optionally showing one instance's blocked funs. The upload reports each rejection as an
 * Error result and writes nothing in that case.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Itminus.FunFlows.Definitions;
using Itminus.FunFlows.Flows;
using Itminus.FunFlows.Storages;
using FenbeRen.Zero.DAL;

namespace FenbeRen.Reviews.Core.Definitions;

/// <summary>
/// Combines the generic repository with the flow library's definition repository, so one class
/// serves both.
/// </summary>
public interface IFlowDefinitionRepoEx : IRepo<FlowDefinition, string>, IFlowDefinitionRepo;

public class FlowDefinitionRepo(ZeroDbContext db) : Repo<FlowDefinition, string>(db), IFlowDefinitionRepoEx;

public class FlowDefinitionEntityTypeConfiguration : IEntityTypeConfiguration<FlowDefinition>
{
    public void Configure(EntityTypeBuilder<FlowDefinition> builder) => builder.Property(d => d.Funs).HasJsonConversion();
}

public record Input_UploadFlowDefinition(string Json);

public interface IFlowDefinitionDesignerBiz
{
    Task<FSharpResult<FlowDefinition, string>> UploadAsync(Input_UploadFlowDefinition input);
}

public class FlowDefinitionDesignerBiz(IFlowDefinitionRepoEx repo) : IFlowDefinitionDesignerBiz
{
    public async Task<FSharpResult<FlowDefinition, string>> UploadAsync(Input_UploadFlowDefinition input)
    {
        FlowDefinition? def;
        try
        {
            // Malformed JSON raises a JsonException, which becomes an Error result. The JSON text
            // null deserializes to null, and the next check rejects it.
            def = JsonConvert.DeserializeObject<FlowDefinition>(input.Json);
        }
        catch (JsonException e)
        {
            return FSharpResult<FlowDefinition, string>.NewError($"流程定义不是有效的JSON：{e.Message}");
        }
        if (def is null || string.IsNullOrEmpty(def.Id) || def.Funs is not { Count: > 0 })
            return FSharpResult<FlowDefinition, string>.NewError("流程定义须有Id和Funs");
        // Funs A(Next=B) and B(Next=null) pass. A(Next=C) with no fun C fails, and the error names
        // A and C.
        var dangling = def.Funs.FirstOrDefault(f => f.Next is not null && def.Funs.All(g => g.Id != f.Next));
        if (dangling is not null)
            return FSharpResult<FlowDefinition, string>.NewError($"节点{dangling.Id}的Next({dangling.Next})不存在");
        // A definition whose Id is already stored is refused rather than overwritten.
        if (await repo.FindAsync(def.Id) is not null)
            return FSharpResult<FlowDefinition, string>.NewError($"流程定义已存在(id={def.Id})");
        await repo.AddAsync(def);
        return FSharpResult<FlowDefinition, string>.NewOk(def);
    }
}

public interface IFlowDotGraphRender
{
    string ToDot(FlowDefinition definition, FlowInstance? instance);
}

/// <summary>Graphviz DOT: a node per fun, an edge per Next; with an instance, its blocked funs filled.</summary>
public class FlowDotGraphRender : IFlowDotGraphRender
{
    public string ToDot(FlowDefinition definition, FlowInstance? instance)
    {
        var dot = new StringBuilder($"digraph \"{definition.Id}\" {{\n");
        foreach (var fun in definition.Funs)
        {
            var blocked = instance?.Blockings.ContainsKey(fun.Id) == true ? ", style=filled, fillcolor=orange" : "";
            // The \\n is written as a literal backslash-n, which DOT reads as a line break, so the
            // label shows the fun id above its Kind.
            dot.Append($"  \"{fun.Id}\" [label=\"{fun.Id}\\n{fun.Kind}\"{blocked}];\n");
            if (fun.Next is not null) dot.Append($"  \"{fun.Id}\" -> \"{fun.Next}\";\n");
        }
        return dot.Append('}').ToString();
    }
}

/*
 * Maps a selection code to the flow definition it uses, and registers the reviews core services.
 * Each FlowSelection loads its Definition automatically, so every query through the repository
 * returns the definition attached. FlowSelectionBiz checks the code, the selection and the
 * definition before each add, update or remove. When a check fails it returns an ErrorInfo result
 * and writes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FSharp.Core;
using Itminus.FunFlows;
using Itminus.FunFlows.Definitions;
using Itminus.FunFlows.Flows;
using Itminus.FunFlows.Storages;
using FenbeRen.Reviews.Core.Definitions;
using FenbeRen.Reviews.Core.Funs;
using FenbeRen.Reviews.Core.Instances;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.DAL;

namespace FenbeRen.Reviews.Core;

/// <summary>A selection code that names the flow definition to use.</summary>
public class FlowSelection
{
    /// <summary>
    /// Integer key; by EF Core convention the database generates its value on insert.
    /// </summary>
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string DefinitionId { get; set; } = "";
    public FlowDefinition Definition { get; set; } = null!;
}

public record Input_NewFlowSelction(string SelectionCode, string DefinitionId);

public record Input_UpdateFlowSelectionById(int SelectionId, string DefinitionId);

public interface IFlowSelectionRepo : IRepo<FlowSelection, int>;

public class FlowSelectionRepo(ZeroDbContext db) : Repo<FlowSelection, int>(db), IFlowSelectionRepo;

public class FlowSelectionEntityTypeConfiguration : IEntityTypeConfiguration<FlowSelection>
{
    /// <summary>
    /// Auto-include makes every FlowSelection query load its definition without an explicit
    /// Include.
    /// </summary>
    public void Configure(EntityTypeBuilder<FlowSelection> builder) => builder.Navigation(s => s.Definition).AutoInclude();
}

public interface IFlowSelectionBiz
{
    Task<FSharpResult<FlowSelection, ErrorInfo>> AddAsync(Input_NewFlowSelction input);
    Task<FSharpResult<FlowSelection, ErrorInfo>> UpdateAsync(Input_UpdateFlowSelectionById input);
    Task<FSharpResult<FlowSelection, ErrorInfo>> RemoveAsync(int id);
}

public class FlowSelectionBiz(IFlowSelectionRepo repo, IFlowDefinitionRepoEx defRepo) : IFlowSelectionBiz
{
    public async Task<FSharpResult<FlowSelection, ErrorInfo>> AddAsync(Input_NewFlowSelction input)
    {
        // An empty or null code fails with the message "SelectionCode: 不可为空" and code 400.
        if (string.IsNullOrEmpty(input.SelectionCode)) return Error(ErrorInfo.MakeFieldError("SelectionCode", "不可为空"));
        // Fetches at most one row, only to see whether the code is already taken.
        if ((await repo.TopAsync(1, q => q.Where(s => s.Code == input.SelectionCode))).Count > 0)
            return Error(ErrorInfo.MakeNew($"选定Code已被使用(Code={input.SelectionCode})"));
        if (await defRepo.FindAsync(input.DefinitionId) is not { } definition) return DefinitionNotFound(input.DefinitionId);
        // Setting both the key and the navigation lets the returned selection carry its definition
        // without a reload.
        var selection = new FlowSelection { Code = input.SelectionCode, DefinitionId = definition.Id, Definition = definition };
        await repo.AddAsync(selection);
        return FSharpResult<FlowSelection, ErrorInfo>.NewOk(selection);
    }

    public async Task<FSharpResult<FlowSelection, ErrorInfo>> UpdateAsync(Input_UpdateFlowSelectionById input)
    {
        if (await repo.FindAsync(input.SelectionId) is not { } selection) return SelectionNotFound(input.SelectionId);
        if (await defRepo.FindAsync(input.DefinitionId) is not { } definition) return DefinitionNotFound(input.DefinitionId);
        // Only the definition changes and the code stays the same. Saving the tracked entity lets
        // EF Core set DefinitionId from the new navigation.
        selection.Definition = definition;
        await repo.SaveAsync();
        return FSharpResult<FlowSelection, ErrorInfo>.NewOk(selection);
    }

    public async Task<FSharpResult<FlowSelection, ErrorInfo>> RemoveAsync(int id)
    {
        if (await repo.FindAsync(id) is not { } selection) return SelectionNotFound(id);
        // The removed entity is still returned after the save.
        await repo.RemoveAsync(selection);
        return FSharpResult<FlowSelection, ErrorInfo>.NewOk(selection);
    }

    private static FSharpResult<FlowSelection, ErrorInfo> Error(ErrorInfo error) => FSharpResult<FlowSelection, ErrorInfo>.NewError(error);

    private static FSharpResult<FlowSelection, ErrorInfo> SelectionNotFound(int id) => Error(ErrorInfo.MakeNew("404", $"指定的FlowSelection不存在(id={id})"));

    private static FSharpResult<FlowSelection, ErrorInfo> DefinitionNotFound(string id) => Error(ErrorInfo.MakeNew("404", $"指定的流程定义不存在(id={id})"));
}

public static class ReviewsCoreExtensions
{
    public static IServiceCollection AddReviewsCore(this IServiceCollection services)
    {
        services.AddDbContextOnModelCreating<FlowDefinition, FlowDefinitionEntityTypeConfiguration>();
        services.AddDbContextOnModelCreating<FlowInstance, FlowInstanceEntityTypeConfiguration>();
        services.AddDbContextOnModelCreating<FlowSelection, FlowSelectionEntityTypeConfiguration>();
        // Each class is registered under two interfaces as separate scoped services. A scope can
        // therefore hold two repository objects, both using the scope's single ZeroDbContext.
        services.AddScoped<IFlowDefinitionRepoEx, FlowDefinitionRepo>().AddScoped<IFlowDefinitionRepo, FlowDefinitionRepo>();
        services.AddScoped<IReviewFlowInstanceRepoEx, ReviewFlowInstanceRepo>().AddScoped<IFlowInstanceRepo, ReviewFlowInstanceRepo>();
        services.AddScoped<IFlowSelectionRepo, FlowSelectionRepo>();
        services.AddScoped<IFlowDefinitionDesignerBiz, FlowDefinitionDesignerBiz>();
        services.AddScoped<IReviewFlowInstanceBiz, ReviewFlowInstanceBiz>();
        services.AddScoped<IFlowSelectionBiz, FlowSelectionBiz>();
        services.AddSingleton<IFlowDotGraphRender, FlowDotGraphRender>();
        // The invoker is a singleton; the biz classes pass their own scoped provider into each
        // call.
        services.AddSingleton<IFlowInvoker, FlowInvoker>();
        // SubmitFun and ReviewFun have no fields and keep all their state in the FlowInstance they
        // are given, so one singleton of each serves every flow.
        services.AddKeyedSingleton<IFun, SubmitFun>("提交").AddKeyedSingleton<IFun, ReviewFun>("审核");
        return services;
    }
}

using Newtonsoft.Json.Linq;
using Itminus.FunFlows;
using Itminus.FunFlows.Definitions;
using Itminus.FunFlows.Flows;
using FenbeRen.Reviews.Core.Instances;

namespace FenbeRen.Reviews.Core.Funs;

public record Participant(string UserId, string UserName);

/// <summary>A reviewer's opinion; Kind carries which one it is in JSON.</summary>
public abstract class ReviewOpinion
{
    public string Kind => GetType().Name;
    public string Comment { get; set; } = "";
    public DateTimeOffset ReviewedAt { get; set; }
    public string ReviewerId { get; set; } = "";
    public string ReviewerName { get; set; } = "";

    public class Pass : ReviewOpinion;

    public class Fail : ReviewOpinion;

    public class Return : ReviewOpinion
    {
        public string FunId { get; set; } = "";
    }
}

/// <summary>提交: waits for the submission, keeps its participants (fun id -> participants), goes on.</summary>
public class SubmitFun : IFun
{
    public FunStep Invoke(FlowInstance instance, FunDefinition fun, string? signal, JToken? payload)
    {
        if (signal is null) return new(WaitFor: "等待提交");
        foreach (var p in ((JObject)payload!).Properties()) instance.KeepCandicates(p.Name, p.Value);
        return new(GoTo: fun.Next);
    }
}

/// <summary>审核: waits for its reviewers to be chosen when none are known, then for a ReviewOpinion.</summary>
public class ReviewFun : IFun
{
    public FunStep Invoke(FlowInstance instance, FunDefinition fun, string? signal, JToken? payload)
    {
        if (signal is null)
            return new(WaitFor: instance.GetCurrentCandicates(fun.Id).Count > 0 ? "等待审核" : "等待选择审核人");
        if (signal == "等待选择审核人")
        {
            instance.KeepCandicates(fun.Id, payload!);
            return new(WaitFor: "等待审核");
        }
        ((JArray)(instance.Data["Opinions"] ??= new JArray())).Add(new JObject { ["FunId"] = fun.Id, ["Opinion"] = payload });
        return (string?)payload!["Kind"] switch
        {
            nameof(ReviewOpinion.Pass) => new(GoTo: fun.Next),
            nameof(ReviewOpinion.Return) => new(GoTo: (string?)payload["FunId"] ?? ""),
            _ => new(End: FlowStatus.Failed),
        };
    }
}

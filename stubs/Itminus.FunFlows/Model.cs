// Replacement for the maker's flow engine Itminus.FunFlows (not served): definitions, instances and their storages.
using Newtonsoft.Json.Linq;
using Itminus.FunFlows.Definitions;
using Itminus.FunFlows.Flows;

namespace Itminus.FunFlows.Definitions
{
    public class FlowDefinition
    {
        public string Id { get; set; } = "";
        public string Area { get; set; } = "";
        public string Kind { get; set; } = "";
        public string? Code { get; set; }
        public string DisplayName { get; set; } = "";
        public string Version { get; set; } = "";
        public List<FunDefinition> Funs { get; set; } = [];
    }

    public class FunDefinition
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string? Next { get; set; }
        public JObject Args { get; set; } = new();
    }
}

namespace Itminus.FunFlows.Flows
{
    public enum FlowStatus { Running, Blocked, Completed, Failed }

    public class FlowInstance
    {
        public string Id { get; set; } = "";
        public string DefinitionId { get; set; } = "";
        public string DefinitionArea { get; set; } = "";
        public string DefinitionKind { get; set; } = "";
        public string DefinitionName { get; set; } = "";
        public string DefinitionVersion { get; set; } = "";
        public FlowStatus ExecutionStatus { get; set; }
        /// <summary>fun id -> the signal that fun waits for</summary>
        public Dictionary<string, string> Blockings { get; set; } = [];
        public JObject Data { get; set; } = new();
    }

    /// <summary>One fun run: the instance's status after it.</summary>
    public record FlowInvocationRecord(string InstanceId, string FunId, FlowStatus Status);
}

namespace Itminus.FunFlows.Storages
{
    public interface IFlowDefinitionRepo
    {
        Task<FlowDefinition?> FindAsync(string id);
    }

    public interface IFlowInstanceRepo
    {
        Task<FlowInstance?> GetByIdAsync(string id);
        Task AddAsync(FlowInstance instance);
        Task SaveAsync();
    }
}

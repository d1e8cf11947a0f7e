/*
 * Runs the real web host against a fresh temporary SQLite file seeded with five users, then drives
 * the review API over HTTP, signing in through the X-User-Id or X-Api-Key header. Def builds a
 * three-fun definition (submit, manager, hr); NewDefinition uploads it under a new GUID, and Start
 * also submits an instance with u2 as the manager's reviewer. All tests in the class share one
 * Host and so one database, which is why ids and codes are fresh GUIDs and list checks look for
 * containment. Within a test the order of calls follows the flow: upload, submit, then review,
 * choose participants or return.
 */
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using FenbeRen.One.FuncResources;
using FenbeRen.One.Users;
using FenbeRen.Zero.DAL;
using Itminus.FunFlows.Flows;

namespace FenbeRen.Reviews.Tests;

/// <summary>The real host on a fresh SQLite file, with users u1 (员工), u2 (经理), u3 (HR), root (RootAdmin), sys (SysAdmin).</summary>
public class Host : WebApplicationFactory<Program>
{
    /// <summary>
    /// Path.GetTempFileName creates a new empty file with a unique name, so each Host starts on its
    /// own database.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:Reviews", $"Data Source={Path.GetTempFileName()}");

    protected override IHost CreateHost(IHostBuilder builder)
    {
        // Seeding waits until the base host is built, and the context comes from a scope that the
        // using disposes.
        var host = base.CreateHost(builder);
        using var scope = host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ZeroDbContext>();
        // u2 is the manager reviewer in Start, u3 is the only HR holder for the hr fun, root and
        // sys run the selection tests, and u1 holds neither role.
        db.AddRange(new User { Id = "u1", Name = "张三", Roles = ["员工"] }, new User { Id = "u2", Name = "李四", Roles = ["经理"] },
            new User { Id = "u3", Name = "王五", Roles = ["HR"] }, new User { Id = "root", Name = "Root", Roles = ["RootAdmin"] },
            new User { Id = "sys", Name = "Sys", Roles = ["SysAdmin"] });
        db.SaveChanges();
        return host;
    }
}

/// <summary>
/// The class fixture shares one Host across every test here, so rows from other tests stay in the
/// database.
/// </summary>
public class ApiTests(Host host) : IClassFixture<Host>
{
    private readonly HttpClient _client = host.CreateClient();

    // 提交 submit -> 审核 manager -> 审核 hr (role HR, reviewers chosen later)
    private static string Def(string id, string firstKind = "提交") =>
        $$$"""{"Id":"{{{id}}}","Area":"审批流","Kind":"请假","DisplayName":"请假审批","Version":"1","Funs":[{"Id":"submit","Kind":"{{{firstKind}}}","Next":"manager"},{"Id":"manager","Kind":"审核","Next":"hr"},{"Id":"hr","Kind":"审核","Args":{"Roles":["HR"]}}]}""";

    // The answer's JSON, or its status code when it has none; "key" calls with the API key, body "" posts nothing.
    private async Task<JToken> Send(string who, string url, object? body = null)
    {
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "api/reviews/" + url)
        {
            Content = body as HttpContent ?? (body is "" or null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")),
        };
        // Any other who goes out as X-User-Id, so "nobody", which is no seeded user, reaches the
        // API unsigned.
        request.Headers.Add(who == "key" ? "X-Api-Key" : "X-User-Id", who == "key" ? "change-me" : who);
        var response = await _client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body comes back as the status code wrapped in a JToken, for example 403.
        // Callers cast it back with (int).
        return text == "" ? (int)response.StatusCode : JToken.Parse(text);
    }

    /// <summary>
    /// SelectToken gives null for a missing path, so a failed call yields null here instead of
    /// throwing.
    /// </summary>
    private static string? S(JToken r, string path) => (string?)r.SelectToken(path);

    /// <summary>
    /// If success is missing, the bool cast throws rather than returning false.
    /// </summary>
    private static bool Ok(JToken r) => (bool)r["success"]!;

    /// <summary>
    /// The definition goes up as a multipart form part named json with file name def.json.
    /// </summary>
    private Task<JToken> Upload(string json) => Send("u1", "ReviewDefinitions/Upload", new MultipartFormDataContent { { new StringContent(json), "json", "def.json" } });

    private async Task<string> NewDefinition(string firstKind = "提交")
    {
        var id = Guid.NewGuid().ToString("N");
        await Upload(Def(id, firstKind));
        return id;
    }

    // A new instance, submitted with u2 as the manager's reviewer.
    private async Task<(string Def, string Id)> Start()
    {
        var def = await NewDefinition();
        // Submitting runs the submit fun, which keeps u2 as the manager's candidate and goes on.
        // It then runs manager, which already has a candidate and blocks, so the run records start
        // with this instance's id.
        return (def, S(await Send("u1", $"ReviewInstances/Submit?definitionId={def}", new { manager = new[] { "u2" } }), "result[0].instanceId")!);
    }

    /// <summary>
    /// The path is read under result.instance. For example, "blockings.manager" gives the signal
    /// the manager fun waits for.
    /// </summary>
    private async Task<string?> Instance(string id, string path) => S(await Send("u1", $"ReviewInstances/Details?id={id}"), "result.instance." + path);

    private Task<JToken> Review(string who, string action, string id, string funId) => Send(who, "ReviewInstances/" + action, new { instanceId = id, funId });

    private async Task<JToken> AddSelection(string code) => await Send("root", "FlowSelections/Add", new { selectionCode = code, definitionId = await NewDefinition() });

    [Fact]
    public async Task Upload_StoresTheDefinition_AndRefusesDuplicatesBrokenJsonAndDanglingNext()
    {
        var id = Guid.NewGuid().ToString("N");
        Assert.Equal(id, S(await Upload(Def(id)), "result.id"));
        // Uploading the same id a second time is refused.
        Assert.Contains("已存在", S(await Upload(Def(id)), "error.message"));
        Assert.False(Ok(await Upload("{\"Id\":")));
        // A Next that names no fun is refused, and the message puts the missing id in parentheses.
        Assert.Contains("(nope)不存在", S(await Upload(Def("x").Replace("\"Next\":\"hr\"", "\"Next\":\"nope\"")), "error.message"));
    }

    [Fact]
    public async Task DefinitionDetails_AnswersTheDotGraph_Or404()
    {
        var id = await NewDefinition();
        Assert.Contains("\"manager\" -> \"hr\"", S(await Send("u1", $"ReviewDefinitions/Details?id={id}"), "result.dotGraph"));
        // An unknown id answers with a JSON body whose error code is the string "404".
        Assert.Equal("404", S(await Send("u1", "ReviewDefinitions/Details?id=none"), "error.code"));
    }

    [Fact]
    public async Task DefinitionPages_FiltersById()
    {
        var id = await NewDefinition();
        var r = await Send("u1", $"ReviewDefinitions/Pages?id={id}");
        // The tuple compares the total and the first id in one assertion.
        Assert.Equal(("1", id), (S(r, "total"), S(r, "result[0].id")));
    }

    [Fact]
    public async Task SearchByKeyword_FindsByDisplayName()
    {
        var id = await NewDefinition();
        // Every definition built by Def shares this display name, so the test checks containment
        // only.
        Assert.Contains(id, (await Send("u1", "ReviewDefinitions/SearchByKeyword?keyword=%E8%AF%B7%E5%81%87"))["result"]!.Select(d => (string)d["id"]!));
    }

    [Fact]
    public async Task Submit_StartsAnInstanceWaitingAtTheFirstReview_Or404WithoutDefinition()
    {
        var (_, id) = await Start();
        // The manager already has u2 from the submission, so the review fun waits for 等待审核 rather
        // than for a reviewer choice.
        Assert.Equal("等待审核", await Instance(id, "blockings.manager"));
        Assert.Equal("404", S(await Send("u1", "ReviewInstances/Submit?definitionId=", new { }), "error.code"));
    }

    [Fact]
    public async Task Submit_ThatFailsAfterStarting_LeavesNoInstance()
    {
        // The first fun is a review, not a submit.
        var def = await NewDefinition("审核");
        Assert.False(Ok(await Send("u1", $"ReviewInstances/Submit?definitionId={def}", new { })));
        using var scope = host.Services.CreateScope();
        // The check queries the database in a new scope, so it sees what was actually stored.
        Assert.False(scope.ServiceProvider.GetRequiredService<ZeroDbContext>().Set<FlowInstance>().Any(i => i.DefinitionId == def));
    }

    [Fact]
    public async Task InstanceDetails_MarksTheBlockedFun()
    {
        var (_, id) = await Start();
        // In the expected text, \\n is a literal backslash-n inside the dot label, and
        // style=filled marks the fun that is blocked.
        Assert.Contains("\"manager\" [label=\"manager\\n审核\", style=filled", S(await Send("u1", $"ReviewInstances/Details?id={id}"), "result.dotGraph"));
    }

    [Fact]
    public async Task InstancePages_FiltersByStatus()
    {
        var (_, id) = await Start();
        // A page size of 100 keeps instances added by other tests from pushing this one off the
        // page.
        Assert.Contains(id, (await Send("u1", "ReviewInstances/Pages?pageSize=100&executionStatus=Blocked"))["result"]!.Select(i => (string)i["id"]!));
        Assert.DoesNotContain(id, (await Send("u1", "ReviewInstances/Pages?pageSize=100&executionStatus=Failed"))["result"]!.Select(i => (string)i["id"]!));
    }

    [Fact]
    public async Task SearchUsersByRoles_AnswersUsersHoldingAnyRole()
    {
        var r = await Send("u1", "ReviewInstances/SearchUsersByRoles", new[] { "HR", "经理" });
        // This relies on the seeded users alone: u2 holds 经理 and u3 holds HR, while u1, root and
        // sys hold neither.
        Assert.Equal(["u2", "u3"], r["result"]!.Select(u => (string)u["id"]!));
    }

    [Fact]
    public async Task Pass_ByACandidateOrTheApiKey_MovesOn_AnotherUserGets403()
    {
        var (def, id) = await Start();
        // u3 is not a candidate for the manager fun.
        Assert.Equal("403", S(await Review("u3", "Pass", id, "manager"), "error.code"));
        Assert.True(Ok(await Review("u2", "Pass", id, "manager")));
        // The submission gave no candidates for hr, so on entering hr the review fun finds zero
        // candidates and waits for a reviewer choice.
        Assert.Equal("等待选择审核人", await Instance(id, "blockings.hr"));
        await Send("u1", $"ReviewInstances/ChooseParticipants?definitionId={def}&instanceId={id}", new[] { "u3" });
        // The API-key caller may pass hr without being one of its candidates.
        Assert.True(Ok(await Review("key", "Pass", id, "hr")));
        // hr has no Next, so the step after its pass goes nowhere and the status becomes
        // Completed. The status is written as the enum number: 2 for Completed, and 3 for Failed
        // below.
        Assert.Equal($"{(int)FlowStatus.Completed}", await Instance(id, "executionStatus"));
    }

    [Fact]
    public async Task ChooseParticipants_SetsTheCandidates_WhenTheyHoldTheFunsRole()
    {
        var (def, id) = await Start();
        await Review("u2", "Pass", id, "manager");
        var url = $"ReviewInstances/ChooseParticipants?definitionId={def}&instanceId={id}";
        // u2 holds 经理 but not the HR role that hr's Args require.
        Assert.Equal("403", S(await Send("u1", url, new[] { "u2" }), "error.code"));
        Assert.True(Ok(await Send("u1", url, new[] { "u3" })));
        Assert.Equal("等待审核", await Instance(id, "blockings.hr"));
        // Participants are stored under data.Participants, keyed by fun id, with one object per
        // user.
        Assert.Equal("u3", await Instance(id, "data.Participants.hr[0].UserId"));
    }

    [Fact]
    public async Task Fail_EndsTheFlowFailed()
    {
        var (_, id) = await Start();
        // Fail matches neither Pass nor Return in the review fun, so the flow ends as Failed.
        await Review("u2", "Fail", id, "manager");
        Assert.Equal($"{(int)FlowStatus.Failed}", await Instance(id, "executionStatus"));
    }

    [Fact]
    public async Task Return_ToSubmit_ThenSubmitWithInstanceId_Continues()
    {
        var (def, id) = await Start();
        // Return names both funs. The review fun goes to the target, and there the submit fun,
        // entered without a signal, waits for 等待提交.
        await Send("u2", "ReviewInstances/Return", new { instanceId = id, fromFunId = "manager", targetFunId = "submit" });
        Assert.Equal("等待提交", await Instance(id, "blockings.submit"));
        // Passing instanceId resumes the returned instance instead of starting a new one, and the
        // manager's candidates are given again.
        await Send("u1", $"ReviewInstances/Submit?definitionId={def}&instanceId={id}", new { manager = new[] { "u2" } });
        Assert.Equal("等待审核", await Instance(id, "blockings.manager"));
    }

    [Fact]
    public async Task AddSelection_AnswersItWithItsDefinition_AndRefusesUsedEmptyOrUnknown()
    {
        var code = Guid.NewGuid().ToString("N");
        // The answer embeds the definition, whose area Def sets to 审批流.
        Assert.Equal("审批流", S(await AddSelection(code), "result.definition.area"));
        Assert.False(Ok(await AddSelection(code)));
        Assert.False(Ok(await AddSelection("")));
        // An unknown definition gives 404 even with a new code.
        Assert.Equal("404", S(await Send("root", "FlowSelections/Add", new { selectionCode = "x", definitionId = "none" }), "error.code"));
    }

    [Fact]
    public async Task SelectionDetails_AnswersIt_OrFieldErrorOr404()
    {
        var id = S(await AddSelection(Guid.NewGuid().ToString("N")), "result.id");
        Assert.NotNull(S(await Send("sys", $"FlowSelections/Details?id={id}"), "result.definition.id"));
        // id=0 is refused as a field error whose message begins with the field name. 99999 is
        // taken to be no existing selection.
        Assert.StartsWith("id", S(await Send("sys", "FlowSelections/Details?id=0"), "error.message"));
        Assert.Equal("404", S(await Send("sys", "FlowSelections/Details?id=99999"), "error.code"));
    }

    [Fact]
    public async Task SelectionPages_FilterByCode()
    {
        var code = Guid.NewGuid().ToString("N");
        await AddSelection(code);
        var r = await Send("root", $"FlowSelections/Pages?code={code}");
        Assert.Equal(code, S(r, "result[0].code"));
        Assert.NotNull(S(r, "result[0].definition.id"));
    }

    [Fact]
    public async Task UpdateSelection_PointsItAtAnotherDefinition()
    {
        var id = S(await AddSelection(Guid.NewGuid().ToString("N")), "result.id");
        var def = await NewDefinition();
        await Send("root", "FlowSelections/Update", new { selectionId = id, definitionId = def });
        Assert.Equal(def, S(await Send("root", $"FlowSelections/Details?id={id}"), "result.definition.id"));
    }

    [Fact]
    public async Task RemoveSelection_DeletesIt_OnceOnly()
    {
        var id = S(await AddSelection(Guid.NewGuid().ToString("N")), "result.id");
        // "" makes Send post with no body.
        Assert.True(Ok(await Send("root", $"FlowSelections/Remove?id={id}", "")));
        Assert.Equal("404", S(await Send("root", $"FlowSelections/Remove?id={id}", ""), "error.code"));
    }

    [Fact]
    public async Task Selections_NeedRootAdminOrSysAdmin_AndASignIn()
    {
        // u1 is signed in but lacks both admin roles, so the answer is 403. An unknown user is not
        // signed in, so it gets 401.
        Assert.Equal(403, (int)await Send("u1", "FlowSelections/Pages"));
        Assert.Equal(401, (int)await Send("nobody", "FlowSelections/Pages"));
        Assert.True(Ok(await Send("sys", "FlowSelections/Pages")));
    }

    [Fact]
    public void FuncResources_AreSeeded()
    {
        using var scope = host.Services.CreateScope();
        // Three rows with ids starting "reviews." must exist without any test having added them.
        Assert.Equal(3, scope.ServiceProvider.GetRequiredService<ZeroDbContext>().Set<FuncResource>().Count(r => r.Id.StartsWith("reviews.")));
    }

    /// <summary>
    /// The page is fetched from the host itself, and the check only looks for that text in it.
    /// </summary>
    [Fact]
    public async Task StaticPage_IsServed() => Assert.Contains("审批流", await _client.GetStringAsync("mfe.fenberen.reviews/index.html"));
}

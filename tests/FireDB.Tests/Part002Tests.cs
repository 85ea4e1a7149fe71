/*
 * Checks the PIM navigation handler, the navigation tree state and the procurement detail view
 * models against fakes. Repository and facade interfaces are faked with DispatchProxy. Make
 * returns a proxy whose Fake records every call by method name and arguments and answers through a
 * delegate. A test therefore scripts results by method name, property getters such as get_Orders
 * included, and then asserts which calls were made. The Window fake stores the last navigation
 * request and returns a fixed open result.
 */
using System.Reflection;
using System.Text.Json;
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Hosting;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Procurement;
using FireDB.Shared.Navigation;
using Xunit;

namespace FireDB.Tests;

public class Part002Tests
{
    /// <summary>Answers every call of an interface through one delegate and records the calls.</summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// With no answer scripted, a method returning plain Task gets a completed task, while a
        /// method returning Task&lt;T&gt; or any other type gets null.
        /// </summary>
        public Func<MethodInfo, object?[], object?> On = (_, _) => null;
        public readonly List<(string Name, object?[] Args)> Calls = [];
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add((method!.Name, args ?? []));
            return On(method, args ?? []) ?? (method.ReturnType == typeof(Task) ? Task.CompletedTask : null);
        }
    }

    /// <summary>
    /// DispatchProxy.Create returns one object that is both T and Fake, so the cast through object
    /// yields the recorder behind the same proxy.
    /// </summary>
    private static (T Proxy, Fake Fake) Make<T>(Func<MethodInfo, object?[], object?>? on = null)
    {
        var proxy = DispatchProxy.Create<T, Fake>();
        var fake = (Fake)(object)proxy!;
        if (on is not null) fake.On = on;
        return (proxy, fake);
    }

    /// <summary>
    /// Opened keeps the request passed in, so IsOpen becoming true shows that the handler reached
    /// the window.
    /// </summary>
    private sealed class Window(PimWindowOpenResult result) : IPimWindowService
    {
        public PimNavigationRequest? Opened;
        public bool IsOpen => Opened is not null;
        public Task<PimWindowOpenResult> OpenOrActivateAsync(PimNavigationRequest? request = null) { Opened = request; return Task.FromResult(result); }
        public Task CloseAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// The refusal cases repeat this id as text, so the two must stay equal.
    /// </summary>
    private static readonly Guid Id = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301");

    /// <summary>
    /// Builds an order resource with the given row version and status; the tests below rely only on
    /// its id, status, row version and identity.
    /// </summary>
    private static ProcurementResourceDto Resource(int? rowVersion, string status = "Draft") =>
        new(Id, "orders", "B-1", "Bestellung", null, status, null, rowVersion, null, null, false, new Dictionary<string, JsonElement>(), new Dictionary<string, string>());

    // Job: a task or deep link opens the PIM window at the inventory or procurement target it names.
    [Theory]
    [InlineData(" Article ", true, null, "Opened", PimNavigationTarget.Article, null)]
    [InlineData("procurement-bids", false, null, "Opened", PimNavigationTarget.ProcurementList, "bids")]
    [InlineData("procurement-orders", true, "approve", "Opened", PimNavigationTarget.ProcurementDetail, "orders")]
    [InlineData("stocks", false, "", "Opened", PimNavigationTarget.Stocks, null)]
    public async Task Handler_OpensTheRequestedTarget(string type, bool withId, string? action, string status, PimNavigationTarget target, string? kind)
    {
        // " Article " shows that the type is trimmed and matched case-insensitively. A
        // procurement-{kind} type opens the list without an id and the detail with one, carrying
        // the kind. An empty action is accepted like none.
        var window = new Window(PimWindowOpenResult.Opened);
        var result = await new PimResourceNavigationHandler(window).OpenAsync(new("pim", type, withId ? Id.ToString() : null, action));

        Assert.Equal(Enum.Parse<ResourceNavigationStatus>(status), result.Status);
        Assert.Equal(target, window.Opened!.Target);
        Assert.Equal(withId ? Id : null, window.Opened.ResourceId);
        Assert.Equal(kind, window.Opened.ResourceKind);
    }

    [Theory]
    [InlineData("asset", "not-a-guid", null, ResourceNavigationStatus.InvalidIdentifier)]
    [InlineData("articles", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", null, ResourceNavigationStatus.UnsupportedResourceType)]
    [InlineData("procurement-unknown", null, null, ResourceNavigationStatus.UnsupportedResourceType)]
    [InlineData("article", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "delete", ResourceNavigationStatus.UnsupportedResourceType)]
    public async Task Handler_RefusesWhatItCannotOpen_WithoutOpeningTheWindow(string type, string? id, string? action, ResourceNavigationStatus status)
    {
        // A non-GUID id gives InvalidIdentifier. "articles" is not a known type, unlike "Article".
        // An unknown procurement kind, or an action the type does not take, gives
        // UnsupportedResourceType. In every case the window must stay unopened.
        var window = new Window(PimWindowOpenResult.Opened);
        var result = await new PimResourceNavigationHandler(window).OpenAsync(new("pim", type, id, action));
        Assert.Equal(status, result.Status);
        Assert.False(window.IsOpen);
    }

    [Fact]
    public async Task Handler_PassesOnAWindowThatRefusesAccess()
    {
        // The window's refusal is passed on as DeniedAccess rather than reported as Opened.
        var result = await new PimResourceNavigationHandler(new Window(PimWindowOpenResult.DeniedAccess)).OpenAsync(new("pim", "dashboard"));
        Assert.Equal(ResourceNavigationStatus.DeniedAccess, result.Status);
    }

    [Fact]
    public void TreeState_InitialBuildOnce_PrunesOnlyVanishedCategories()
    {
        // RecordInitialBuild may run only once; a second call throws InvalidOperationException.
        var state = new PimNavigationTreeState();
        state.RecordInitialBuild();
        Assert.Throws<InvalidOperationException>(state.RecordInitialBuild);

        state.ToggleExpanded("category:a"); state.ToggleExpanded("category:b"); state.Select("category:b");
        // Keys missing from the set lose their expansion and selection, so category:b closes and
        // the selection clears. module:procurement still reports expanded although it is not in
        // the set.
        state.RetainExistingKeys(new HashSet<string> { "category:a" });

        Assert.True(state.IsExpanded("category:a"));
        Assert.False(state.IsExpanded("category:b"));
        Assert.True(state.IsExpanded("module:procurement"));
        Assert.Null(state.SelectedKey);
    }

    /// <summary>
    /// Wires an order detail view model to a facade whose Orders getter returns the scripted
    /// repository; the returned Fake records the repository calls.
    /// </summary>
    private static (ProcurementOrderDetailViewModel Vm, Fake Orders) OrderVm(Func<MethodInfo, object?[], object?> on)
    {
        var (orders, fake) = Make<IProcurementResourceRepository>(on);
        var (facade, _) = Make<IProcurementClientFacade>((m, _) => m.Name == "get_Orders" ? orders : null);
        return (new ProcurementOrderDetailViewModel(facade), fake);
    }

    [Fact]
    public async Task Execute_SendsTheLoadedRowVersion_AndTheAnswerReplacesTheResource()
    {
        var placed = Resource(8, "Placed");
        // The loaded resource has row version 7, and the server answer has version 8 with status
        // Placed.
        var (vm, orders) = OrderVm((m, a) => m.Name == "GetAsync" ? Task.FromResult(Resource(7)) : m.Name == "ExecuteAsync" ? Task.FromResult(placed) : null);
        await vm.LoadAsync(Id);

        await vm.ExecuteAsync("place", null);

        var call = Assert.Single(orders.Calls, c => c.Name == "ExecuteAsync");
        // ExecuteAsync must send the id, the action, the loaded row version and an empty string
        // for the null comment, then show the returned resource in place of the loaded one.
        Assert.Equal(new object?[] { Id, "place", 7, string.Empty }, call.Args[..4]);
        Assert.Same(placed, vm.Resource);
        Assert.False(vm.IsBusy);
    }

    [Fact]
    public async Task Execute_WithoutRowVersion_SendsNothing_AndWhileBusyDropsASecondCall()
    {
        // Without a row version, ExecuteAsync returns without calling the repository.
        var (unversioned, plain) = OrderVm((m, _) => m.Name == "GetAsync" ? Task.FromResult(Resource(null)) : null);
        await unversioned.LoadAsync(Id);
        await unversioned.ExecuteAsync("place", null);
        Assert.DoesNotContain(plain.Calls, c => c.Name == "ExecuteAsync");

        var pending = new TaskCompletionSource<ProcurementResourceDto>();
        // ExecuteAsync is held open on pending, so IsBusy stays true. The second call must return
        // at once without reaching the repository, and busy clears only after pending completes.
        var (vm, orders) = OrderVm((m, _) => m.Name == "GetAsync" ? Task.FromResult(Resource(3)) : m.Name == "ExecuteAsync" ? pending.Task : null);
        await vm.LoadAsync(Id);
        var first = vm.ExecuteAsync("submit", "ok");
        Assert.True(vm.IsBusy);
        await vm.ExecuteAsync("cancel", "again");
        pending.SetResult(Resource(4));
        await first;

        Assert.Single(orders.Calls, c => c.Name == "ExecuteAsync");
        Assert.False(vm.IsBusy);
    }

    [Theory]
    [InlineData("submit", "SubmitReviewAsync", null)]
    [InlineData("review", "ReviewAsync", "Accepted")]
    [InlineData("return", "ReviewAsync", "ReturnedForRevision")]
    [InlineData("approve", "ApproveAsync", "Approved")]
    [InlineData("reject", "ApproveAsync", "Rejected")]
    public async Task CaseDocumentAction_SendsTheWorkflowDecision_ThenReloadsTheCaseDocuments(string action, string method, string? decision)
    {
        // Each action maps to one workspace call: submit to SubmitReviewAsync; review and return
        // to ReviewAsync with Accepted or ReturnedForRevision; approve and reject to ApproveAsync
        // with Approved or Rejected as the second argument.
        var families = new ProcurementDocumentFamilyPageDto([], 0);
        var (documents, docs) = Make<IProcurementDocumentWorkspaceRepository>((m, _) => m.Name == "ForCaseAsync" ? Task.FromResult(families) : null);
        var (cases, _) = Make<IProcurementResourceRepository>((m, _) => m.Name == "GetAsync" ? Task.FromResult(Resource(1)) : null);
        // get_Cases and get_DocumentWorkspace are the getter names of the facade's properties, so
        // reading them hands out the two fakes.
        var (facade, _) = Make<IProcurementClientFacade>((m, _) => m.Name switch { "get_Cases" => cases, "get_DocumentWorkspace" => documents, _ => null });
        var vm = new ProcurementCaseDetailViewModel(facade);
        await vm.LoadAsync(Id);

        await vm.DocumentActionAsync(Id, action, "Grund");

        // Exactly these two calls, in this order: the decision first, then ForCaseAsync reloads
        // the case documents, whose page the view model must show with no error.
        Assert.Equal([method, "ForCaseAsync"], docs.Calls.Select(c => c.Name));
        if (decision is not null) Assert.Equal(decision, docs.Calls[0].Args[1]);
        Assert.Same(families, vm.DocumentFamilies);
        Assert.Null(vm.Error);
    }
}

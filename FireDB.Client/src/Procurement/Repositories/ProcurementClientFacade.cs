/*
 * Builds one client-side repository per procurement area and hands them all out from a single
 * facade. The constructor creates every repository once, from the same API client. The generic
 * resource repositories, plus the bid and regulatory-decision ones, also share one cache and one
 * session revision object. ProcurementRepository gives repositories one wrapper that runs an API
 * call and rethrows any failure after passing it through ProcurementClientErrorMapper.
 */
using FireDB.Client.Procurement.Api;
using FireDB.Client.Procurement.Caching;
using FireDB.Client.Procurement.Errors;

namespace FireDB.Client.Procurement.Repositories;

public sealed class ProcurementClientFacade : IProcurementClientFacade
{
    /// <summary>
    /// Every property is assigned here and nowhere else, so a facade instance keeps the same
    /// repository objects for its whole life. The string given to each
    /// ProcurementResourceRepository chooses the resource it serves; for example, Cases gets
    /// "cases" and RegulatoryProfiles gets "regulatory". Dashboard, CaseProcess, DocumentWorkspace,
    /// Operations and RegulatoryAdmin receive only the API client, with no cache or session.
    /// </summary>
    public ProcurementClientFacade(IProcurementApiClient api, IProcurementClientCache cache, IProcurementSessionRevision session)
    { Dashboard=new ProcurementDashboardRepository(api);CaseProcess=new ProcurementCaseProcessRepository(api);DocumentWorkspace=new ProcurementDocumentWorkspaceRepository(api);Operations=new ProcurementOperationalRepository(api);Cases=new ProcurementResourceRepository("cases",api,cache,session);Requirements=new ProcurementResourceRepository("requirements",api,cache,session);Specifications=new ProcurementResourceRepository("specifications",api,cache,session);Procedures=new ProcurementResourceRepository("procedures",api,cache,session);Solicitations=new ProcurementResourceRepository("solicitations",api,cache,session);Tenders=new ProcurementResourceRepository("tenders",api,cache,session);Participants=new ProcurementResourceRepository("participants",api,cache,session);Bids=new ProcurementBidRepository(api,cache,session);Openings=new ProcurementResourceRepository("openings",api,cache,session);Evaluations=new ProcurementResourceRepository("evaluations",api,cache,session);Awards=new ProcurementResourceRepository("awards",api,cache,session);Orders=new ProcurementResourceRepository("orders",api,cache,session);Receipts=new ProcurementResourceRepository("receipts",api,cache,session);Documents=new ProcurementResourceRepository("documents",api,cache,session);DocumentRequirements=new ProcurementResourceRepository("document-requirements",api,cache,session);RegulatoryProfiles=new ProcurementResourceRepository("regulatory",api,cache,session);Jurisdictions=new ProcurementResourceRepository("jurisdictions",api,cache,session);RegulatoryProfileVersions=new ProcurementResourceRepository("regulatory-profile-versions",api,cache,session);RegulatoryRules=new ProcurementResourceRepository("regulatory-rules",api,cache,session);RegulatoryRuleVersions=new ProcurementResourceRepository("regulatory-rule-versions",api,cache,session);RegulatorySources=new ProcurementResourceRepository("regulatory-sources",api,cache,session);RegulatoryDecisions=new ProcurementRegulatoryRepository(api,cache,session);RegulatoryAdmin=new RegulatoryAdminRepository(api);}
    public IProcurementDashboardRepository Dashboard { get; }
    public IProcurementCaseProcessRepository CaseProcess { get; }
    public IProcurementDocumentWorkspaceRepository DocumentWorkspace { get; }
    public IProcurementOperationalRepository Operations { get; }
    public IProcurementResourceRepository Cases { get; }
    public IProcurementResourceRepository Requirements { get; }
    public IProcurementResourceRepository Specifications { get; }
    public IProcurementResourceRepository Procedures { get; }
    public IProcurementResourceRepository Solicitations { get; }
    public IProcurementResourceRepository Tenders { get; }
    public IProcurementResourceRepository Participants { get; }
    /// <summary>
    /// Bids uses its own repository type, built from the same api, cache and session as the generic
    /// resources.
    /// </summary>
    public IProcurementBidRepository Bids { get; }
    public IProcurementResourceRepository Openings { get; }
    public IProcurementResourceRepository Evaluations { get; }
    public IProcurementResourceRepository Awards { get; }
    public IProcurementResourceRepository Orders { get; }
    public IProcurementResourceRepository Receipts { get; }
    public IProcurementResourceRepository Documents { get; }
    public IProcurementResourceRepository DocumentRequirements { get; }
    public IProcurementResourceRepository RegulatoryProfiles { get; }
    public IProcurementResourceRepository Jurisdictions { get; }
    public IProcurementResourceRepository RegulatoryProfileVersions { get; }
    public IProcurementResourceRepository RegulatoryRules { get; }
    public IProcurementResourceRepository RegulatoryRuleVersions { get; }
    public IProcurementResourceRepository RegulatorySources { get; }
    /// <summary>
    /// Regulatory decisions also have a dedicated repository type that shares the common cache and
    /// session.
    /// </summary>
    public IProcurementRegulatoryRepository RegulatoryDecisions { get; }
    public IRegulatoryAdminRepository RegulatoryAdmin { get; }
}

/// <summary>
/// Base class for repositories whose API failures should reach callers as the client's own error
/// types.
/// </summary>
public abstract class ProcurementRepository
{
    /// <summary>
    /// Awaits the operation without resuming on the caller's synchronization context and catches
    /// every exception, cancellation included. It then throws whatever
    /// ProcurementClientErrorMapper.Map returns for that exception, while a successful result
    /// passes through untouched.
    /// </summary>
    protected static async Task<T> Execute<T>(Func<Task<T>> operation) { try { return await operation().ConfigureAwait(false); } catch (Exception ex) { throw ProcurementClientErrorMapper.Map(ex); } }
}

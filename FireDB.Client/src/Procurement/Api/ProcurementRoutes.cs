using FireDB.Client.Http;
using FireDB.Client.Procurement.Caching;
using FireDB.Client.Procurement.Errors;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Api;

/// <summary>
/// Route metadata for the procurement API.
/// </summary>
public static class ProcurementRoutes
{
    /// <summary>Resource collections supported by the procurement controller.</summary>
    public static readonly IReadOnlySet<string> ResourceKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "cases", "requirements", "specifications", "procedures", "solicitations", "tenders", "participants", "bids",
        "openings", "evaluations", "awards", "orders", "receipts", "documents", "document-requirements",
        "regulatory", "jurisdictions", "regulatory-profile-versions", "regulatory-rules", "regulatory-rule-versions",
        "regulatory-sources", "regulatory-decisions"
    };
    /// <summary>Timeline-capable records supported by the server endpoint.</summary>
    public static readonly IReadOnlySet<string> TimelineKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "cases", "requirements", "specifications", "procedures", "solicitations", "tenders", "bids", "awards",
        "orders", "receipts", "documents", "regulatory-decisions"
    };
    /// <summary>Exact action allow-list for action endpoints.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> Actions = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
    {
        ["cases"] = new HashSet<string>(["start", "cancel"]),
        ["requirements"] = new HashSet<string>(["submit", "approve", "reject", "return"]),
        ["orders"] = new HashSet<string>(["submit", "approve", "reject", "return", "place"]),
        ["receipts"] = new HashSet<string>(["prepare", "finalize"]),
        ["awards"] = new HashSet<string>(["submit", "approve", "reject", "return", "issue"]),
        ["regulatory-profile-versions"] = new HashSet<string>(["submit-for-review", "approve", "reject", "return-for-revision", "publish"]),
        ["regulatory-rule-versions"] = new HashSet<string>(["submit-for-review", "approve", "reject", "return-for-revision", "publish"])
    };
}

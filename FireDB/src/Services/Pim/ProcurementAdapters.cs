/*
 * Adapters for procurement. One exposes the session's auth revision to procurement caching, and
 * the other maps procurement UI resource and action pairs to access target ids.
 */
using FireDB.Client.Procurement.Caching;

namespace FireDB.Services.Pim;

public sealed class ProcurementSessionRevision : IProcurementSessionRevision
{
    public long CurrentRevision => SessionState.AuthRevision;
}

public sealed class ProcurementUiAuthorization(IAccessContextService access) :
    FireDB.PIM.Hosting.IProcurementUiAuthorization
{
    /// <summary>
    /// System admins skip the mapping entirely. Everyone else needs the mapped target.
    /// </summary>
    public bool CanExecute(string resourceKind, string action) =>
        access.IsSystemAdmin || access.CanAccess(Target(resourceKind, action));

    /// <summary>
    /// Arms are checked top down, so guarded arms must come before the unguarded arm for the same
    /// kind. For example, ("awards", "issue") maps to award.issue, while ("awards", "delete") maps
    /// to award.manage. Matching is case-sensitive, and unknown kinds fall through to read. The
    /// regulatory kinds expect "return-for-revision", so a plain "return" there maps to
    /// regulatory.manage.
    /// </summary>
    private static string Target(string kind, string action) => kind switch
    {
        "requirements" when action is "approve" or "reject" or "return" => "firedb.procurement.request.approve",
        "requirements" => "firedb.procurement.request.edit",
        "orders" when action is "approve" or "reject" or "return" => "firedb.procurement.order.approve",
        "orders" => "firedb.procurement.order.manage",
        "awards" when action is "approve" or "reject" or "return" => "firedb.procurement.award.approve",
        "awards" when action is "issue" => "firedb.procurement.award.issue",
        "awards" => "firedb.procurement.award.manage",
        "regulatory-profile-versions" or "regulatory-rule-versions" when action is
            "approve" or "reject" or "return-for-revision" => "firedb.procurement.regulatory.review",
        "regulatory-profile-versions" or "regulatory-rule-versions" when action is "publish" =>
            "firedb.procurement.regulatory.publish",
        "regulatory-profile-versions" or "regulatory-rule-versions" => "firedb.procurement.regulatory.manage",
        "cases" => "firedb.procurement.case.manage",
        "receipts" => "firedb.procurement.receive",
        _ => "firedb.procurement.read"
    };
}

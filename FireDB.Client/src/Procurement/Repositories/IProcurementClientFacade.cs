/*
 * Gathers procurement repositories behind one object, one property per area, so consumers can take
 * a single dependency.
 */
namespace FireDB.Client.Procurement.Repositories
{
    public interface IProcurementClientFacade
    {
        IProcurementDashboardRepository Dashboard { get; }
        IProcurementCaseProcessRepository CaseProcess { get; }
        IProcurementDocumentWorkspaceRepository DocumentWorkspace { get; }
        IProcurementOperationalRepository Operations { get; }
        /// <summary>
        /// These properties share the generic IProcurementResourceRepository type, so the compiler
        /// cannot tell them apart: passing Cases where Orders was meant still compiles.
        /// </summary>
        IProcurementResourceRepository Cases { get; }
        IProcurementResourceRepository Requirements { get; }
        IProcurementResourceRepository Specifications { get; }
        IProcurementResourceRepository Procedures { get; }
        IProcurementResourceRepository Solicitations { get; }
        IProcurementResourceRepository Tenders { get; }
        IProcurementResourceRepository Participants { get; }
        /// <summary>
        /// Bids has a wider type than the generic properties around it, adding GetBidAsync for the
        /// detailed bid view.
        /// </summary>
        IProcurementBidRepository Bids { get; }
        IProcurementResourceRepository Openings { get; }
        IProcurementResourceRepository Evaluations { get; }
        IProcurementResourceRepository Awards { get; }
        IProcurementResourceRepository Orders { get; }
        IProcurementResourceRepository Receipts { get; }
        IProcurementResourceRepository Documents { get; }
        IProcurementResourceRepository DocumentRequirements { get; }
        IProcurementResourceRepository RegulatoryProfiles { get; }
        IProcurementResourceRepository Jurisdictions { get; }
        IProcurementResourceRepository RegulatoryProfileVersions { get; }
        IProcurementResourceRepository RegulatoryRules { get; }
        IProcurementResourceRepository RegulatoryRuleVersions { get; }
        IProcurementResourceRepository RegulatorySources { get; }
        /// <summary>
        /// Regulatory decisions and administration use their own repository types rather than the
        /// generic one.
        /// </summary>
        IProcurementRegulatoryRepository RegulatoryDecisions { get; }
        IRegulatoryAdminRepository RegulatoryAdmin { get; }
    }
}

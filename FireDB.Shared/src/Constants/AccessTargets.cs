/*
 * Lists permission target identifiers as string constants. Each is lowercase, starts with
 * "firedb." and uses dots between levels and underscores inside a level. Only the values matter at
 * runtime. Because they are const, every assembly that uses them copies them at build time, so a
 * changed value reaches another project only after that project is rebuilt.
 */
namespace FireDB.Shared.Constants;

public static class AccessTargets
{
    /// <summary>
    /// Aao has a bare module target plus read, manage and publish targets below it. The dotted
    /// suffix is only text, and nothing here links firedb.aao.read to firedb.aao.
    /// </summary>
    public const string Aao = "firedb.aao";
    public const string AaoRead = "firedb.aao.read";
    public const string AaoManage = "firedb.aao.manage";
    public const string AaoPublish = "firedb.aao.publish";

    /// <summary>
    /// Most targets from here on are a single module level. IncidentCommand, the Inventory and
    /// Respiratory variants and the admin targets add one or more levels below their module.
    /// </summary>
    public const string Home = "firedb.home";
    public const string Members = "firedb.members";
    public const string Incidents = "firedb.incidents";
    public const string IncidentCommand = "firedb.incidents.command";
    /// <summary>
    /// IncidentReports is its own module, firedb.incident_reports, and not a child of
    /// firedb.incidents.
    /// </summary>
    public const string IncidentReports = "firedb.incident_reports";
    public const string Services = "firedb.services";
    public const string Vehicles = "firedb.vehicles";
    public const string Equipment = "firedb.equipment";
    public const string Inventory = "firedb.inventory";
    public const string InventoryRead = "firedb.inventory.read";
    public const string Respiratory = "firedb.respiratory";
    public const string RespiratoryRead = "firedb.respiratory.read";
    public const string RespiratoryCreate = "firedb.respiratory.create";
    public const string RespiratoryEdit = "firedb.respiratory.edit";
    public const string RespiratoryOrganizationManage = "firedb.respiratory.organization.manage";
    public const string Radio = "firedb.radio";
    public const string Training = "firedb.training";
    public const string Clothing = "firedb.clothing";
    public const string Documents = "firedb.documents";
    public const string Youth = "firedb.youth";
    public const string Press = "firedb.press";
    public const string Beverages = "firedb.beverages";
    public const string Utilities = "firedb.utilities";
    public const string MaterialRental = "firedb.material_rental";
    public const string Messaging = "firedb.messaging";
    public const string StationManagement = "firedb.station_management";
    public const string EquipmentManagement = "firedb.equipment_management";
    public const string FunctionalAreas = "firedb.functional_areas";
    public const string Admin = "firedb.admin";
    public const string AdminSettings = "firedb.admin.settings";
    public const string AdminLicense = "firedb.admin.license";
    public const string AdminAccess = "firedb.admin.access";
    /// <summary>
    /// DatabaseReset sits under firedb.system, not firedb.admin, so matching on the admin prefix
    /// does not include it.
    /// </summary>
    public const string DatabaseReset = "firedb.system.database_reset";
    /// <summary>
    /// ShiftPlanning keeps "own" variants, such as firedb.shiftplanning.own.read, apart from the
    /// general ones, and gives time and availability their own levels.
    /// </summary>
    public const string ShiftPlanning = "firedb.shiftplanning";
    public const string ShiftPlanningRead = "firedb.shiftplanning.read";
    public const string ShiftPlanningOwnRead = "firedb.shiftplanning.own.read";
    public const string ShiftPlanningManage = "firedb.shiftplanning.manage";
    public const string ShiftPlanningPublish = "firedb.shiftplanning.publish";
    public const string ShiftPlanningExchangeRequest = "firedb.shiftplanning.exchange.request";
    public const string ShiftPlanningExchangeApprove = "firedb.shiftplanning.exchange.approve";
    public const string ShiftPlanningIntegrationManage = "firedb.shiftplanning.integration.manage";
    public const string ShiftPlanningTimeOwnManage = "firedb.shiftplanning.time.own.manage";
    public const string ShiftPlanningTimeRead = "firedb.shiftplanning.time.read";
    public const string ShiftPlanningTimeManage = "firedb.shiftplanning.time.manage";
    public const string ShiftPlanningTimeApprove = "firedb.shiftplanning.time.approve";
    public const string ShiftPlanningTimeExport = "firedb.shiftplanning.time.export";
    public const string ShiftPlanningAvailabilityOwnManage = "firedb.shiftplanning.availability.own.manage";
    public const string ShiftPlanningAvailabilityRead = "firedb.shiftplanning.availability.read";
    public const string ShiftPlanningAbsenceManage = "firedb.shiftplanning.absence.manage";
    /// <summary>
    /// This is the only value here with a view segment, firedb.view.admin, ahead of the module
    /// name.
    /// </summary>
    public const string AdminShiftPlanning = "firedb.view.admin.shiftplanning";
}

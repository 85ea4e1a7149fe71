/*
 * Building plan enums for status, assignment target, plan kind and sensitivity. All values are
 * explicit, and sensitivity rises from Public 0 to Confidential 2.
 */
namespace FireDB.Shared.Enums;

public enum BuildingPlanStatus
{
    Draft = 0,
    Active = 1,
    Archived = 2
}

public enum BuildingPlanAssignmentType
{
    Objekt = 0,
    Adresse = 1,
    Einsatznummer = 2,
    Ortswehr = 3,
    Fahrzeug = 4,
    Tag = 5
}

public enum BuildingPlanType
{
    Feuerwehrplan = 0,
    Objektplan = 1,
    Laufkarte = 2,
    Sonstige = 3
}

public enum BuildingPlanSensitivityLevel
{
    Public = 0,
    Internal = 1,
    Confidential = 2
}

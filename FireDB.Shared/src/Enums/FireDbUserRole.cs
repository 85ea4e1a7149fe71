/*
 * Four user roles, numbered explicitly from MobileUser 0 to Administrator 3.
 */
namespace FireDB.Shared.Enums;

public enum FireDbUserRole
{
    MobileUser = 0,
    BvD = 1,
    Einsatzleitung = 2,
    Administrator = 3
}

/*
 * Lets models expose their ProcurementResourceDto through one Resource property.
 */
namespace FireDB.Shared.DTOs.Procurement;

public interface IProcurementResourceModel
{
    ProcurementResourceDto Resource { get; }
}

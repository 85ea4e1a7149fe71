/*
 * Record for a procurement exception request, with an optional document id that defaults to null.
 */
using System;

namespace FireDB.Shared.DTOs.Procurement
{
    public sealed record ProcurementExceptionRequestDto(
        string CategoryReference,
        string Reason,
        string SourceReference,
        Guid? DocumentId = null);
}

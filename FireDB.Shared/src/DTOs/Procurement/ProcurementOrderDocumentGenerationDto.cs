namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Подтверждение генерации документа заказа: идентификатор заявки и
/// итоговые поля документа.
/// </summary>
public sealed record ProcurementOrderDocumentGenerationDto(
    Guid GenerationRequestId,
    Guid DocumentId,
    string State,
    string OutputHash,
    string MimeType);

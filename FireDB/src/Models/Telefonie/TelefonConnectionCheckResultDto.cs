namespace FireDB.Models.Telefonie;

/// <summary>
/// Result of a connection check; status is written onto the device, message is shown.
/// </summary>
public sealed class TelefonConnectionCheckResultDto
{
    public bool success { get; set; }
    public string status { get; set; } = "";
    public string message { get; set; } = "";
}

/*
 * Reuses every create field unchanged, so update and create payloads have the same shape.
 */
namespace FireDB.Models.AtemschutzModels
{
    public class FlaschenUpdateDto : FlaschenCreateDto
    {

    }
}

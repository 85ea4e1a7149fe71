/*
 * Adds nothing to the create fields, so update and create payloads share one shape.
 */
namespace FireDB.Models.AtemschutzModels
{
    public class GrundgeraeteUpdateDto : GrundgeraeteCreateDto
    {

    }
}

/*
 * Template type row with its version, active flag and file location, using plain PascalCase
 * property names without JSON attributes.
 */
namespace FireDB.Models.GetraenkeModels;

public class GetraenkeTemplateTypeDto
{
    public string Typ { get; set; }          // wird in der UI angezeigt
    public int Version { get; set; }
    public bool Active { get; set; }
    public string Filename { get; set; }
    public string Path { get; set; }
}

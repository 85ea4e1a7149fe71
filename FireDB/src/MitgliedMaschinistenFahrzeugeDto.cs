/*
 * Holds a list of fahrzeug id strings that starts empty rather than null.
 */
using System.Collections.Generic;

public sealed class MitgliedMaschinistenFahrzeugeDto
{
	public List<string> fahrzeug_ids { get; set; } = new();
}

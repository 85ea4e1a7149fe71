/*
 * Defines the group DTOs and a store that turns each group operation into one HTTP call on
 * relative "mitglied_gruppen" paths, which resolve against the injected client's BaseAddress.
 * Reads return deserialized DTOs. Create, update and delete throw HttpRequestException on any
 * non-2xx status.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

public class GruppeListDto
{
	public string gruppe_id { get; set; } = "";
	public string name { get; set; } = "";
	public int member_count { get; set; }

	public GruppeListDto() { }
}

public class GruppeDetailDto
{
	public string gruppe_id { get; set; } = "";
	public string name { get; set; } = "";
	public List<string> mitglied_ids { get; set; } = new();
	public GruppeDetailDto() { }
}

public class GruppeCreateDto
{
	public string name { get; set; } = "";
	public List<string> mitglied_ids { get; set; } = new();
	public GruppeCreateDto() { }
}
public class GruppeUpdateDto
{
	public string name { get; set; } = "";
	public List<string> mitglied_ids { get; set; } = new();
	public GruppeUpdateDto() { }
}
public class GruppeCreatedDto
{
	public string gruppe_id { get; set; } = "";
	public string name { get; set; } = "";
	public GruppeCreatedDto() { }
}

public class MitgliedGruppenStore
{
	private readonly HttpClient _http;

	public MitgliedGruppenStore(HttpClient http)
	{
		_http = http;
	}
	/// <summary>
	/// A JSON null body becomes an empty list, so callers can enumerate the result without a null
	/// check.
	/// </summary>
	public async Task<List<GruppeListDto>> GetGroupsAsync()
		=> await _http.GetFromJsonAsync<List<GruppeListDto>>("mitglied_gruppen") ?? new List<GruppeListDto>();

	/// <summary>
	/// GetFromJsonAsync throws on a non-success status. The gruppeId is inserted into the path as
	/// given, without escaping.
	/// </summary>
	public async Task<GruppeDetailDto> GetGroupAsync(string gruppeId)
		=> await _http.GetFromJsonAsync<GruppeDetailDto>($"mitglied_gruppen/{gruppeId}");

	public async Task<GruppeCreatedDto> CreateAsync(GruppeCreateDto dto)
	{
		// The DTO is posted as JSON. The status is checked before the body is read, so an error
		// response is never parsed as a GruppeCreatedDto.
		var res = await _http.PostAsJsonAsync("mitglied_gruppen", dto);
		res.EnsureSuccessStatusCode();
		return await res.Content.ReadFromJsonAsync<GruppeCreatedDto>();
	}

	public async Task UpdateAsync(string gruppeId, GruppeUpdateDto dto)
	{
		var res = await _http.PutAsJsonAsync($"mitglied_gruppen/{gruppeId}", dto);
		res.EnsureSuccessStatusCode();
	}

	public async Task DeleteAsync(string gruppeId)
	{
		var res = await _http.DeleteAsync($"mitglied_gruppen/{gruppeId}");
		res.EnsureSuccessStatusCode();
	}
}

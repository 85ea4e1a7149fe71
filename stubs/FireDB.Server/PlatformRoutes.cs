// Stand-in for the FireDB server: platform settings, branding assets (the image's size read from its header), organisation, device code, connection
// tests, remote operations' hosts and the licence routes (api/v1/platform). The licence routes always
// refuse: an installed licence is never valid.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Server;

public static class PlatformRoutes
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private const string Base = "/api/v1/platform";

    public static void MapPlatform(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet(Base + "/settings", () => Results.Json(Settings(state)));
        api.MapPut(Base + "/settings", async (HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            var update = await r.ReadFromJsonAsync<PlatformSettingsUpdateDto>(Web);
            lock (state.Gate)
            {
                var current = Settings(state);
                if (update is null || update.ExpectedRevision != current.SettingsRevision)
                    return Results.Json(new { detail = "Die Einstellungen wurden zwischenzeitlich geändert. Bitte neu laden." }, statusCode: 409);
                state.PlatformSettings = JsonSerializer.SerializeToNode(current with
                {
                    General = update.General, PlatformAddress = update.PlatformAddress, Documents = update.Documents, Appearance = update.Appearance,
                    Mail = update.Mail with { HasPassword = current.Mail.HasPassword, CredentialUpdatedAtUtc = current.Mail.CredentialUpdatedAtUtc },
                    SettingsRevision = current.SettingsRevision + 1, UpdatedAtUtc = DateTimeOffset.UtcNow,
                    UpdatedBy = ShellRoutes.DisplayName(ShellRoutes.CurrentUser(state, r)!),
                }, Web)!.AsObject();
                return Results.Json(Settings(state));
            }
        });
        api.MapGet(Base + "/settings/support-info", () =>
        {
            var s = Settings(state);
            return Results.Json(new PlatformSupportInformationDto("FireDB", "", "1.0.0", state.ServerId, s.PlatformAddress.PublicBaseUrl ?? "",
                s.General.OrganizationDisplayName ?? "", s.SettingsRevision, 1, "Invalid"));
        });

        api.MapGet(Base + "/branding/assets/{type}", (string type, HttpRequest r) =>
        {
            if (!state.BrandingAssets.TryGetValue(type, out var asset)) return Results.NotFound();
            var etag = $"\"{Json.Text(asset.Info["sha256"])}\"";
            if (r.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
            r.HttpContext.Response.Headers.ETag = etag;
            return Results.Bytes(asset.Content, Json.Text(asset.Info["contentType"]));
        });
        api.MapPut(Base + "/branding/assets/{type}", async (string type, HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files.GetFile("file") : null;
            if (file is null) return Results.Json(new { detail = "Keine Datei übermittelt." }, statusCode: 400);
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var now = DateTimeOffset.UtcNow;
            var revision = state.BrandingAssets.TryGetValue(type, out var old) ? (long)old.Info["revision"]! + 1 : 1;
            var (width, height) = ImageSize(bytes);
            var info = JsonSerializer.SerializeToNode(new PlatformAssetDto(Guid.NewGuid().ToString("D"), type, file.FileName, file.ContentType, bytes.Length, width, height,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), revision, now, now,
                ShellRoutes.DisplayName(ShellRoutes.CurrentUser(state, r)!), $"api/v1/platform/branding/assets/{Uri.EscapeDataString(type)}"), Web)!.AsObject();
            state.BrandingAssets[type] = (bytes, info);
            return Results.Json(info);
        });
        api.MapDelete(Base + "/branding/assets/{type}", (string type, HttpRequest r) =>
            Refusal(state, r) ?? (state.BrandingAssets.TryRemove(type, out _) ? Results.NoContent() : Results.NotFound()));

        api.MapGet(Base + "/organization", () =>
        {
            var general = Settings(state).General;
            List<JsonObject> units, held;
            lock (state.Gate) (units, held) = (state.Collection("ortswehr").ToList(), state.Collection(Base + "/organization/responsibilities").ToList());
            return Results.Json(new OrganizationHierarchyDto(units.Count > 1 ? "CityFireDepartment" : "SingleStation", general.OrganizationDisplayName ?? "",
                general.FireDepartmentName, units.Select(u => new OrganizationUnitDto(int.Parse(Json.Text(u["ortswehr_id"])!), Json.Text(u["ortswehr_name"]) ?? "", "LocalUnit")).ToList(),
                OrganizationRoleCatalog.CityRoles, held.Select(h => h.Deserialize<OrganizationResponsibilityDto>(Web)!).ToList(), false));
        });
        api.MapGet(Base + "/organization/members", (string? search, int? limit) =>
            Results.Json(state.Users().Where(u => u != state.Admin).Select(Lookup)
                .Where(m => string.IsNullOrEmpty(search) || $"{m.DisplayName} {m.PersonalNumber}".Contains(search, StringComparison.OrdinalIgnoreCase))
                .Take(limit ?? 20).ToList()));
        api.MapPut(Base + "/organization/responsibilities/{type}", async (string type, HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            var update = await r.ReadFromJsonAsync<OrganizationResponsibilityUpdateDto>(Web);
            var role = OrganizationRoleCatalog.CityRoles.FirstOrDefault(c => c.RoleId == type);
            if (role is null || update is null || state.FindUserById(update.MemberId.ToString()) is not { } member)
                return Results.Json(new { detail = "Unbekannte Funktion oder unbekanntes Mitglied." }, statusCode: 400);
            lock (state.Gate)
            {
                var held = state.Collection(Base + "/organization/responsibilities");
                var old = held.FirstOrDefault(h => Json.Text(h["responsibilityType"]) == type);
                if (old is not null && update.ExpectedRevision != (long?)old["revision"])
                    return Results.Json(new { detail = "Die Zuständigkeit wurde zwischenzeitlich geändert." }, statusCode: 409);
                held.Remove(old!);
                held.Add(JsonSerializer.SerializeToNode(new OrganizationResponsibilityDto(Guid.NewGuid(), type, role.DisplayName, role.Domain, Lookup(member),
                    "City", null, ((long?)old?["revision"] ?? 0) + 1, DateTimeOffset.UtcNow), Web)!.AsObject());
            }
            return Results.NoContent();
        });
        api.MapDelete(Base + "/organization/responsibilities/{type}", (string type, HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            lock (state.Gate)
                return state.Collection(Base + "/organization/responsibilities").RemoveAll(h => Json.Text(h["responsibilityType"]) == type) > 0
                    ? Results.NoContent() : Results.NotFound();
        });

        api.MapGet(Base + "/device-authorization", () => Results.Json(new DeviceAuthorizationStatusDto(state.DeviceCode is not null, state.DeviceCode == "0000", 4)));
        api.MapPut(Base + "/device-authorization", async (HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            var code = (await r.ReadFromJsonAsync<DeviceCodeUpdateDto>(Web))?.DeviceCode?.Trim() ?? "";
            if (code.Length is < 4 or > 64) return Results.Json(new { detail = "Der Gerätecode muss 4 bis 64 Zeichen lang sein." }, statusCode: 400);
            state.DeviceCode = code;
            return Results.Json(new DeviceAuthorizationStatusDto(true, code == "0000", 4));
        });

        // The mail password is kept write-only: the settings say only whether one is stored and since when.
        api.MapPut(Base + "/settings/mail/credential", async (HttpRequest r) =>
            Refusal(state, r) ?? (Json.Text((await Json.ReadObjectAsync(r))["value"]) is { Length: > 0 } secret ? Credential(state, secret) : Results.Json(new { detail = "Kein Kennwort übermittelt." }, statusCode: 400)));
        api.MapDelete(Base + "/settings/mail/credential", (HttpRequest r) => Refusal(state, r) ?? Credential(state, null));

        // Connection tests: the mail server's SMTP port is reached over TCP, the public address over HTTP(S).
        api.MapPost(Base + "/settings/mail/test", async () =>
        {
            var mail = Settings(state).Mail;
            if (string.IsNullOrWhiteSpace(mail.SmtpHost) || mail.SmtpPort is not { } port)
                return Results.Json(new ConnectionTestResultDto(false, "Incomplete", "SMTP-Server und -Port sind nicht hinterlegt.", ""));
            var target = $"smtp://{mail.SmtpHost}:{port}";
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                await tcp.ConnectAsync(mail.SmtpHost, port).WaitAsync(TimeSpan.FromSeconds(5));
                return Results.Json(new ConnectionTestResultDto(true, "Reachable", $"SMTP-Server {mail.SmtpHost}:{port} ist erreichbar.", target));
            }
            catch (Exception ex) { return Results.Json(new ConnectionTestResultDto(false, "Unreachable", $"SMTP-Server {mail.SmtpHost}:{port} ist nicht erreichbar: {ex.Message}", target)); }
        });
        api.MapPost(Base + "/settings/platform/test", async () =>
        {
            var url = Settings(state).PlatformAddress.PublicBaseUrl;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return Results.Json(new ConnectionTestResultDto(false, "Incomplete", "Es ist keine öffentliche Basisadresse hinterlegt.", url ?? ""));
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var response = await http.GetAsync(uri);
                return Results.Json(new ConnectionTestResultDto(true, "Reachable", $"{uri} antwortet ({(int)response.StatusCode}).", uri.ToString()));
            }
            catch (Exception ex) { return Results.Json(new ConnectionTestResultDto(false, "Unreachable", $"{uri} ist nicht erreichbar: {ex.Message}", uri.ToString())); }
        });

        // Remote operations: the monitoring and backup hosts are kept and checked for reachability over TCP; the
        // stand-in installs nothing on other machines, so a deployment job fails with that reason.
        api.MapGet(Base + "/operations/remote", () =>
        {
            lock (state.Gate)
                return Results.Json(new RemoteOperationsDto(false, [], Endpoint(state, "monitoring"), Endpoint(state, "backup")));
        });
        api.MapPut(Base + "/operations/{role}/config", async (string role, HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            var update = await r.ReadFromJsonAsync<RemoteOperationsUpdateDto>(Web);
            if (role is not ("monitoring" or "backup") || update is null || string.IsNullOrWhiteSpace(update.Host))
                return Results.Json(new { detail = "Bitte Host und Benutzer des Servers angeben." }, statusCode: 400);
            lock (state.Gate)
            {
                var old = Endpoint(state, role);
                if (old is not null && update.ExpectedRevision is { } expected && expected != old.Revision)
                    return Results.Json(new { detail = "Der Zugang wurde zwischenzeitlich geändert." }, statusCode: 409);
                var email = update.EmergencyEmail is { Length: > 0 } e ? e[..1] + "***" + (e.Contains('@') ? e[e.IndexOf('@')..] : "") : old?.EmergencyEmailMasked;
                var endpoint = new RemoteOperationsEndpointDto(old?.EndpointId ?? Guid.NewGuid().ToString("D"), role, update.Host.Trim(), update.SshPort, update.Username,
                    update.AuthenticationMethod, !string.IsNullOrEmpty(update.Credential) || old?.CredentialConfigured == true, update.HostKeyFingerprint,
                    email!, old?.InstallationState ?? "NotInstalled", old?.InstalledVersion!,
                    old?.LastCheckedAtUtc, old?.LastSuccessAtUtc, old?.LastErrorCode!, (old?.Revision ?? 0) + 1,
                    new() { ["monitoringIntervalSeconds"] = JsonSerializer.SerializeToElement(update.MonitoringIntervalSeconds), ["rpoMinutes"] = JsonSerializer.SerializeToElement(update.RpoMinutes) });
                state.Collection(Base + "/operations/endpoints").RemoveAll(e => Json.Text(e["role"]) == role);
                state.Collection(Base + "/operations/endpoints").Add(JsonSerializer.SerializeToNode(endpoint, Web)!.AsObject());
                return Results.Json(endpoint);
            }
        });
        api.MapPost(Base + "/operations/{role}/test", async (string role) =>
        {
            RemoteOperationsEndpointDto? endpoint;
            lock (state.Gate) endpoint = Endpoint(state, role);
            if (endpoint is null) return Results.NotFound();
            string message;
            var success = false;
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                await tcp.ConnectAsync(endpoint.Host, endpoint.SshPort).WaitAsync(TimeSpan.FromSeconds(5));
                (success, message) = (true, $"{endpoint.Host}:{endpoint.SshPort} ist erreichbar.");
            }
            catch (Exception ex) { message = $"{endpoint.Host}:{endpoint.SshPort} ist nicht erreichbar: {ex.Message}"; }
            lock (state.Gate)
            {
                var stored = state.Collection(Base + "/operations/endpoints").First(e => Json.Text(e["role"]) == role);
                stored["lastCheckedAtUtc"] = DateTimeOffset.UtcNow;
                stored["lastErrorCode"] = success ? null : "Unreachable";
                if (success) stored["lastSuccessAtUtc"] = DateTimeOffset.UtcNow;
            }
            return Results.Json(new RemotePreflightDto(success, endpoint.HostKeyFingerprint, false, "", "", null, null, message));
        });
        foreach (var action in new[] { "deploy", "update" })
            api.MapPost(Base + "/operations/{role}/" + action, (string role) => Results.Json(Job(role, action, "Failed", "RemoteInstallationUnavailable")));

        // Backup: a restore point is a snapshot of the server's collections (its bytes and their hash), taken only
        // with a backup host saved whose last test reached it; verifying one checks its hash again.
        api.MapPost(Base + "/operations/backup/run", () =>
        {
            lock (state.Gate)
            {
                if (Endpoint(state, "backup") is not { } node) return Results.Json(Job("backup", "run", "Failed", "BackupNodeNotConfigured"));
                if (node.LastSuccessAtUtc is null || node.LastErrorCode is not null) return Results.Json(Job("backup", "run", "Failed", "BackupNodeUnreachable"));
                var bytes = JsonSerializer.SerializeToUtf8Bytes(state.Collections.Where(c => !c.Key.StartsWith(Base.TrimStart('/') + "/operations")).ToDictionary(c => c.Key, c => c.Value));
                state.Collection(Base + "/operations/backup/restore-points").Insert(0, new JsonObject
                {
                    ["backupId"] = Guid.NewGuid().ToString("D"), ["completedAtUtc"] = DateTimeOffset.UtcNow, ["release"] = "1.0.0", ["alembic"] = "",
                    ["databaseBytes"] = bytes.Length, ["storageBytes"] = bytes.Length, ["integrity"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    ["content"] = Convert.ToBase64String(bytes),
                });
                return Results.Json(Job("backup", "run", "Succeeded", null));
            }
        });
        api.MapGet(Base + "/operations/backup/restore-points", () =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection(Base + "/operations/backup/restore-points").Select(p => p.Deserialize<RestorePointDto>(Web)).ToList());
        });
        api.MapPost(Base + "/operations/backup/verify/{backupId}", (string backupId) =>
        {
            lock (state.Gate)
                return state.Collection(Base + "/operations/backup/restore-points").FirstOrDefault(p => Json.Text(p["backupId"]) == backupId) is not { } point ? Results.NotFound()
                    : Results.Json(Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(Json.Text(point["content"])!))).ToLowerInvariant() == Json.Text(point["integrity"])
                        ? Job("backup", "verify", "Succeeded", null) : Job("backup", "verify", "Failed", "IntegrityMismatch"));
        });

        // Retention: one policy for each of the server's tables; a saved change is the policy's next version.
        api.MapGet(Base + "/operations/privacy-retention", () =>
        {
            lock (state.Gate)
            {
                var versions = state.Collection(Base + "/operations/privacy-retention").Select(v => v.Deserialize<PrivacyRetentionPolicyDto>(Web)!).ToList();
                return Results.Json(Collections.Table.Select(t => versions.Where(v => v.PolicyKey == t.Route).MaxBy(v => v.Version)
                    ?? new PrivacyRetentionPolicyDto(t.Route, 0, "table", [], "Pending")).ToList());
            }
        });
        api.MapPut(Base + "/operations/privacy-retention/policy", async (HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            var update = await r.ReadFromJsonAsync<PrivacyRetentionPolicyUpdateDto>(Web);
            if (update is null || !Collections.Table.Any(t => t.Route == update.PolicyKey) || update.RetentionValue < 0)
                return Results.Json(new { detail = "Unbekannte Aufbewahrungsregel oder ungültige Dauer." }, statusCode: 400);
            lock (state.Gate)
            {
                var versions = state.Collection(Base + "/operations/privacy-retention");
                var values = JsonSerializer.SerializeToElement(update, Web).EnumerateObject().Where(f => f.Name is not ("policyKey" or "ownerReviewState")).ToDictionary(f => f.Name, f => f.Value.Clone());
                versions.Add(JsonSerializer.SerializeToNode(new PrivacyRetentionPolicyDto(update.PolicyKey!, versions.Count(v => Json.Text(v["policyKey"]) == update.PolicyKey) + 1,
                    "table", values, update.OwnerReviewState ?? "Pending"), Web)!.AsObject());
            }
            return Results.NoContent();
        });
        api.MapGet(Base + "/operations/production-access-candidate", () => Results.Json(new ProductionAccessCandidateDto("NotCreated", null, null, null, false)));

        // Readiness: each gate is computed from what is stored; the licence gate stays blocked (no licence is ever valid).
        // Configuration, owner decisions and operational deferrals are stored and bound to the candidates' revision and hash.
        const string Ready = Base + "/operations/production-readiness";
        api.MapGet(Ready, () => Results.Json(Readiness(state)));
        api.MapPut(Ready + "/configuration", async (HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            var update = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync())!.AsObject();
            lock (state.Gate)
            {
                var config = ReadinessConfig(state);
                if (Json.Text(update["expectedRevision"]) != Json.Text(config["revision"]))
                    return Results.Json(new { detail = "Die Bereitschaftsdaten wurden zwischenzeitlich geändert. Bitte neu laden." }, statusCode: 409);
                foreach (var (name, value) in update.ToList()) if (name != "expectedRevision") config[name] = value?.DeepClone();
                config["revision"] = (long)config["revision"]! + 1;
            }
            return Results.Json(Readiness(state));
        });
        IResult Decide(HttpRequest r, string key, string status, string revision, string sha, string? owner, string comment)
        {
            lock (state.Gate)
            {
                if (!Readiness(state).Candidates.TryGetValue(key, out var candidate) || candidate.Revision != revision || candidate.Sha256 != sha)
                    return Results.Json(new { detail = "Der Prüfinhalt hat sich geändert. Bitte neu laden." }, statusCode: 409);
                var decisions = state.Collection(Ready + "/decisions");
                var previous = decisions.FirstOrDefault(d => Json.Text(d["decisionKey"]) == key);
                if (previous is not null) decisions.Remove(previous);
                var name = ShellRoutes.DisplayName(ShellRoutes.CurrentUser(state, r)!);
                decisions.Add(JsonSerializer.SerializeToNode(new ProductionReadinessDecisionDto(key, status, revision, sha, owner ?? name, name, DateTimeOffset.UtcNow,
                    comment ?? "", (previous is null ? 0 : (long)previous["revision"]!) + 1), Web)!.AsObject());
            }
            return Results.Json(Readiness(state));
        }
        api.MapPost(Ready + "/decisions", async (HttpRequest r) => Refusal(state, r) ?? (await r.ReadFromJsonAsync<ProductionReadinessDecisionInputDto>(Web) is { } d
            ? Decide(r, d.Key, d.Decision, d.CandidateRevision, d.CandidateSha256, null, d.Comment) : Results.BadRequest()));
        api.MapPut(Ready + "/decisions/{key}", async (string key, HttpRequest r) => Refusal(state, r) ?? (await r.ReadFromJsonAsync<ProductionReadinessDecisionUpdateDto>(Web) is { } d
            ? Decide(r, key, d.Status, d.CandidateRevision, d.CandidateSha256, d.OwnerRole, d.Comment) : Results.BadRequest()));
        api.MapPut(Ready + "/operational-deferrals/{key}", async (string key, HttpRequest r) =>
        {
            if (Refusal(state, r) is { } refused) return refused;
            var d = await r.ReadFromJsonAsync<OperationalDeferralUpdateDto>(Web);
            lock (state.Gate)
            {
                var config = ReadinessConfig(state);
                if (d is null || key is not ("Monitoring" or "Backup") || !Readiness(state).Candidates.TryGetValue(key, out var candidate)
                    || candidate.Revision != d.CandidateRevision || candidate.Sha256 != d.CandidateSha256 || d.ExpectedStateRevision != (long)config["revision"]!)
                    return Results.Json(new { detail = "Die Bereitschaftsdaten wurden zwischenzeitlich geändert. Bitte neu laden." }, statusCode: 409);
                if (config["operationalDeferrals"] is not JsonObject deferrals) config["operationalDeferrals"] = deferrals = new JsonObject();
                deferrals[key] = new JsonObject { ["accepted"] = d.Accepted, ["actorName"] = ShellRoutes.DisplayName(ShellRoutes.CurrentUser(state, r)!),
                    ["decidedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"), ["comment"] = d.Comment };
                config["revision"] = (long)config["revision"]! + 1;
            }
            return Results.Json(Readiness(state));
        });

        // Licence: nothing installed is ever valid, so every install or change is refused.
        api.MapGet(Base + "/license/status", () => Results.Json(LicenseStatus(state)));
        api.MapPut(Base + "/license", () => RefuseLicence());
        api.MapPut(Base + "/license/enforcement", () => RefuseLicence());
        api.MapPut(Base + "/settings/license-key", () => RefuseLicence());
        api.MapDelete(Base + "/license", () => Results.Json(new { detail = "Es ist keine Lizenz installiert." }, statusCode: 404));
        api.MapDelete(Base + "/settings/license-key", () => Results.Json(new { detail = "Es ist kein Lizenzschlüssel hinterlegt." }, statusCode: 404));
    }

    private static JsonObject ReadinessConfig(ServerState state)
    {
        var stored = state.Collection(Base + "/operations/production-readiness/configuration");
        if (stored.Count == 0) stored.Add(new JsonObject { ["revision"] = 0L });
        return stored[0];
    }

    /// <summary>The gates follow the stored data; a deferral accepted for the current candidate turns a missing
    /// monitoring or backup into "AcceptedDeferred" (no blocker); the candidates' hash binds decisions to their content.</summary>
    private static ProductionReadinessSummaryDto Readiness(ServerState state)
    {
        var settings = Settings(state);
        lock (state.Gate)
        {
            var config = ReadinessConfig(state);
            var backups = state.Collection(Base + "/operations/backup/restore-points").Count;
            var monitoring = Endpoint(state, "monitoring");
            ProductionReadinessCandidateDto Candidate(object content)
            {
                var element = JsonSerializer.SerializeToElement(content, Web);
                var sha = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(element)));
                return new(sha[..8], sha, element);
            }
            var candidates = new Dictionary<string, ProductionReadinessCandidateDto>
            {
                ["Regulatory"] = Candidate(new { primaryStateKey = Json.Text(config["primaryStateKey"]) }),
                ["Monitoring"] = Candidate(new { host = monitoring?.Host, lastSuccessAtUtc = monitoring?.LastSuccessAtUtc }),
                ["Backup"] = Candidate(new { restorePoints = backups, rpoMinutes = Json.Text(config["rpoMinutes"]), rtoHours = Json.Text(config["rtoHours"]) }),
            };
            bool Deferred(string key) => config["operationalDeferrals"]?[key]?["accepted"]?.GetValue<bool>() == true;
            ProductionReadinessGateDto Gate(string key, string label, bool ready, string summary, bool deferred = false)
                => new(key, label, "Operations", ready ? "TechnicallyReady" : deferred ? "AcceptedDeferred" : "Blocked", summary, !ready && !deferred, null);
            var gates = new[]
            {
                Gate("organization", "Organisation", !string.IsNullOrWhiteSpace(settings.General.OrganizationDisplayName), "Organisationsdaten hinterlegt"),
                Gate("mail", "E-Mail", !string.IsNullOrWhiteSpace(settings.Mail.SmtpHost), "SMTP-Server hinterlegt"),
                Gate("monitoring", "Monitoring", monitoring?.LastSuccessAtUtc is not null, "Monitoring-Host erreichbar", Deferred("Monitoring")),
                Gate("backup", "Backup", backups > 0, "Restore-Punkt vorhanden", Deferred("Backup")),
                Gate("license", "Lizenz", false, "Keine gültige Lizenz installiert"),
            };
            var decisions = state.Collection(Base + "/operations/production-readiness/decisions").Select(d => d.Deserialize<ProductionReadinessDecisionDto>(Web)!).ToList();
            var pending = decisions.Any(d => d.DecisionKey == "Regulatory" && d.Status == "OwnerApproved" && d.CandidateSha256 == candidates["Regulatory"].Sha256) ? 0 : 1;
            var blocking = gates.Count(g => g.Blocking);
            return new ProductionReadinessSummaryDto(blocking > 0 ? "Blocked" : "ReadyForOwnerDecision", "1.0.0", "Production", (long)config["revision"]!,
                gates, decisions, blocking, pending, blocking == 0 && pending == 0, false, false,
                config.Where(f => f.Key != "revision").ToDictionary(f => f.Key, f => JsonSerializer.SerializeToElement(f.Value, Web)), candidates);
        }
    }

    /// <summary>Width and height from the image's header (PNG, JPEG, WebP, the types the settings pick); 0 × 0 for anything else.</summary>
    private static (int Width, int Height) ImageSize(byte[] b)
    {
        static int Be16(byte[] b, int i) => b[i] << 8 | b[i + 1];
        static int Le24(byte[] b, int i) => b[i] | b[i + 1] << 8 | b[i + 2] << 16;
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[12] == 'I' && b[13] == 'H')
            return (Be16(b, 16) << 16 | Be16(b, 18), Be16(b, 20) << 16 | Be16(b, 22));
        if (b.Length >= 30 && b[0] == 'R' && b[8] == 'W' && b[12] == 'V' && b[15] == 'X')
            return (Le24(b, 24) + 1, Le24(b, 27) + 1);
        if (b.Length >= 30 && b[0] == 'R' && b[8] == 'W' && b[12] == 'V' && b[15] == ' ')
            return ((b[26] | b[27] << 8) & 0x3FFF, (b[28] | b[29] << 8) & 0x3FFF);
        if (b.Length >= 25 && b[0] == 'R' && b[8] == 'W' && b[12] == 'V' && b[15] == 'L')
            return ((Le24(b, 21) & 0x3FFF) + 1, (Le24(b, 22) >> 6 & 0x3FFF) + 1);
        for (var i = 2; b.Length > 1 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length; i += 2 + Be16(b, i + 2))
            if (b[i] == 0xFF && b[i + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (Be16(b, i + 7), Be16(b, i + 5));
        return (0, 0);
    }

    /// <summary>401 without a session, 403 for a user who is no administrator, else null.</summary>
    private static IResult? Refusal(ServerState state, HttpRequest r)
        => ShellRoutes.CurrentUser(state, r) is not { } user ? Results.Unauthorized()
            : ShellRoutes.IsAdmin(state, user) ? null : Results.StatusCode(403);

    private static IResult Credential(ServerState state, string? secret)
    {
        lock (state.Gate)
        {
            var current = Settings(state);
            var stored = state.Collection(Base + "/settings/mail/credential");
            stored.Clear();
            if (secret is not null) stored.Add(new JsonObject { ["value"] = secret });
            state.PlatformSettings = JsonSerializer.SerializeToNode(current with
            {
                Mail = current.Mail with { HasPassword = secret is not null, CredentialUpdatedAtUtc = secret is null ? null : DateTimeOffset.UtcNow },
                SettingsRevision = current.SettingsRevision + 1,
            }, Web)!.AsObject();
            return Results.Json(Settings(state));
        }
    }

    private static RemoteOperationsJobDto Job(string role, string type, string jobState, string? error)
        => new(Guid.NewGuid().ToString("D"), role, type, jobState, error!, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, []);

    private static RemoteOperationsEndpointDto? Endpoint(ServerState state, string role)
        => state.Collection(Base + "/operations/endpoints").FirstOrDefault(e => Json.Text(e["role"]) == role)?.Deserialize<RemoteOperationsEndpointDto>(Web);

    private static QuavivelMemberLookupDto Lookup(JsonObject m) => new(Guid.Parse(Json.Field(m, "mitglied_id")!), ShellRoutes.DisplayName(m),
        Json.Field(m, "PERS_NR") ?? "", Json.Field(m, "ABTEILUNG") ?? "", true, Json.Field(m, "APP_ROLLE") ?? "");

    private static IResult RefuseLicence()
        => Results.Json(new { detail = "Die Lizenz ist ungültig und wurde nicht übernommen." }, statusCode: 422);

    private static PlatformSettingsDto Settings(ServerState state)
    {
        lock (state.Gate)
        {
            var settings = state.PlatformSettings?.Deserialize<PlatformSettingsDto>(Web) ?? new PlatformSettingsDto(
                new PlatformGeneralSettingsDto(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null),
                new PlatformAddressDto(null, "Europe/Berlin"),
                new PlatformMailSettingsDto(null, null, null, null, null, null, null, null, null, false, null),
                new PlatformLicenseSettingsDto(false, "", null),
                new PlatformDocumentSettingsDto(false, false, "", "", false, false, false, false),
                new PlatformAppearanceSettingsDto("#B71C1C", "#000000"),
                [], 1, DateTimeOffset.UtcNow, "");
            return settings with { BrandingAssets = state.BrandingAssets.Values.Select(a => a.Info.Deserialize<PlatformAssetDto>(Web)!).ToList() };
        }
    }

    private static PlatformLicenseStatusDto LicenseStatus(ServerState state)
        => new(state.ServerId, "Enforced", "Enforced", false, "NotConfigured", false, null, null, null, null, null, null, null,
            [], null, null, false, null, null, null, null, 1, "Es ist keine gültige Lizenz installiert.");
}

/*
 * A first-run setup screen in which one button moves the user through up to three steps. First it
 * checks the server at the typed address. Then it validates a device code. For a server that is
 * not yet initialized, it also creates the first administrator, logs in and checks that this user
 * has full admin rights. OnAction picks the step from the page state, so the same click advances
 * the flow. On success the server settings are saved and Completed is raised.
 */
using FireDB.Config;
using System.Net.Http.Headers;
using System.Text.Json;
namespace FireDB.Views;

public sealed class FirstRunPage : ContentPage
{
    /// <summary>
    /// Written only in Complete. It receives the server address, the API address, and the server id
    /// and display name from discovery.
    /// </summary>
    private readonly ClientConfigurationStore _configuration;
    private readonly Entry _server = new() { Placeholder="https://firedb.example.de", Keyboard=Keyboard.Url };
    private readonly Entry _deviceCode = new() { Placeholder="Gerätecode", IsPassword=true, MaxLength=64 }, _bootstrapCode = new() { Placeholder="Bootstrap-Code", IsPassword=true }, _productKey = new() { Placeholder="Produkt-Key", IsPassword=true }, _username = new() { Placeholder="Benutzername" }, _password = new() { Placeholder="Passwort", IsPassword=true }, _passwordRepeat = new() { Placeholder="Passwort wiederholen", IsPassword=true };
    private readonly CheckBox _createInitialAdmin = new() { IsChecked=true, Color = Colors.White };
    private readonly Label _installationModeHelp = new() { Text = "Aktivieren Sie diese Option nur bei der allerersten Client-Installation für einen neuen FireDB-Server. Weitere Geräte werden ohne neue Benutzeranlage verbunden.", TextColor = Colors.White }, _status = new() { TextColor = Colors.White };
    private readonly Button _action = new() { Text = "Verbinden", BackgroundColor = Color.FromArgb("#B71C1C"), TextColor = Colors.White };
    private readonly VerticalStackLayout _deviceFields = new() { IsVisible = false, Spacing = 10 }, _bootstrapFields = new() { IsVisible = false, Spacing = 10 };
    /// <summary>
    /// Both are set by DiscoverAsync. Later steps use them with the null-forgiving operator, which
    /// relies on discovery having succeeded first.
    /// </summary>
    private Uri? _serverUri, _apiUri;
    /// <summary>
    /// Stays null until every discovery check passes. While it is null, a click runs discovery
    /// again.
    /// </summary>
    private Client.Installer.FireDbDiscovery? _discovery;
    /// <summary>
    /// Set only after the device code was accepted and the install-mode checkbox matches the
    /// server's bootstrap state.
    /// </summary>
    private bool _deviceAuthorized;
    /// <summary>
    /// Generated once when the device is authorized for an uninitialized server. It is reused by
    /// every later bootstrap attempt on this page, including retries after a failure.
    /// </summary>
    private Guid _idempotencyKey;
    public event EventHandler? Completed;
    public FirstRunPage(ClientConfigurationStore configuration)
    {
        _configuration = configuration;
        Title = "FireDB einrichten";
        _action.Clicked += OnAction;
        _deviceFields.Children.Add(new Label { Text = "Geräteberechtigung", FontSize=20, TextColor = Colors.White });
        _deviceFields.Children.Add(new Label { Text = "Geben Sie den Gerätecode ein, den Sie vom FireDB-Administrator erhalten haben.", TextColor = Colors.White });
        _deviceFields.Children.Add(_deviceCode);
        var modeRow = new HorizontalStackLayout { Spacing = 10 };
        modeRow.Children.Add(_createInitialAdmin);
        modeRow.Children.Add(new Label { Text = "Erstinstallation: initialen Administrator anlegen", TextColor = Colors.White, VerticalTextAlignment=TextAlignment.Center });
        _deviceFields.Children.Add(modeRow);
        _deviceFields.Children.Add(_installationModeHelp);
        _bootstrapFields.Children.Add(new Label { Text="FireDB erstmalig einrichten", FontSize=20, TextColor = Colors.White });
        foreach (var entry in new[] { _bootstrapCode, _productKey, _username, _password, _passwordRepeat }) _bootstrapFields.Children.Add(entry);
        Content = new Grid { Background = new LinearGradientBrush(new GradientStopCollection { new GradientStop(Colors.Red,0), new GradientStop(Colors.Black,1) }, new Point(0,0), new Point(1,1)), Children = { new ScrollView { Content = new VerticalStackLayout {
                Padding=40, MaximumWidthRequest=620, Spacing=14, VerticalOptions=LayoutOptions.Center,
                Children = { new Label { Text="FireDB einrichten", FontSize=32, FontAttributes=FontAttributes.Bold, TextColor = Colors.White },
                    new Label { Text="Serveradresse", TextColor = Colors.White }, _server, _deviceFields, _bootstrapFields, _status, _action }
            } } } };
    }
    /// <summary>
    /// Disabling the button keeps a second click from starting a step while one is still running.
    /// Listed exception types become status text and the button is re-enabled. Other exception
    /// types are not caught here.
    /// </summary>
    private async void OnAction(object? sender, EventArgs e)
    {
        _action.IsEnabled = false;
        try
        {
            // No discovery means discover. Discovered but not authorized means authorize.
            // Authorized on an uninitialized server means bootstrap. On an initialized server the
            // page has already completed, so a further click matches no branch.
            if (_discovery is null) await DiscoverAsync();
            else if (!_deviceAuthorized) await AuthorizeDeviceAsync();
            else if (_discovery.BootstrapState == "UNINITIALIZED") await BootstrapAsync();
        }
        catch (Client.Installer.BootstrapException ex) { _status.Text=ex.Message; }
        catch (Client.Installer.DeviceAuthorizationException ex) { _status.Text=ex.Message; }
        catch (HttpRequestException) { _status.Text="Server nicht erreichbar. Adresse, Netzwerk und TLS-Zertifikat prüfen."; }
        catch (OperationCanceledException) { _status.Text="Zeitüberschreitung: Der Server hat nicht rechtzeitig geantwortet. Bitte erneut versuchen."; }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException) { _status.Text=ex.Message; }
        finally { _action.IsEnabled = true; }
    }
    private async Task DiscoverAsync()
    {
        // Plain HTTP is passed as allowed only when the environment variable is exactly "1". Null
        // text is passed as an empty string.
        _serverUri = Client.Installer.ServerDiscoveryClient.NormalizeServerUri(_server.Text ?? string.Empty, IsDevelopmentHttpAllowed());
        // A timeout surfaces as an OperationCanceledException, which OnAction turns into the
        // timeout message.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        var discovery = await new Client.Installer.ServerDiscoveryClient(http).DiscoverAsync(_serverUri);
        if (!Client.Installer.ServerDiscoveryClient.IsCompatible(discovery, AppInfo.Current.VersionString)) throw new InvalidDataException("Diese Clientversion ist mit dem Server nicht kompatibel.");
        // Any state other than these two values is rejected, and the page stays at the discovery
        // step.
        if (discovery.BootstrapState is not ("INITIALIZED" or "UNINITIALIZED")) throw new InvalidDataException("Die Initialisierung ist auf diesem Server deaktiviert.");
        _apiUri = Client.Installer.ServerDiscoveryClient.ResolveApiBase(_serverUri, discovery);
        // Assigned only after all checks pass, so a failed discovery leaves the address editable
        // and the step repeatable.
        _discovery = discovery;
        // Locks the address so every later request uses the same server.
        _server.IsEnabled = false;
        _deviceFields.IsVisible = true;
        _status.Text = _discovery.BootstrapState=="INITIALIZED"
            ? $"FireDB-Server erkannt: {_discovery.DisplayName} ({_discovery.ServerVersion}). Für ein weiteres Gerät die Erstinstallation abwählen und den Gerätecode prüfen."
            : $"Neuer FireDB-Server erkannt: {_discovery.DisplayName} ({_discovery.ServerVersion}). Die Erstinstallation muss einen initialen Administrator anlegen.";
        _action.Text="Gerätecode prüfen";
    }
    private async Task AuthorizeDeviceAsync()
    {
        var code = _deviceCode.Text?.Trim() ?? string.Empty;
        // The length check applies after trimming. For example, " ab12 " becomes "ab12" with
        // length 4 and passes, while "abc" fails.
        if (code.Length is < 4 or > 64) throw new ArgumentException("Bitte einen gültigen Gerätecode eingeben.");
        try
        {
            using var http = new HttpClient { Timeout=TimeSpan.FromSeconds(8) };
            await new Client.Installer.DeviceAuthorizationClient(http).ValidateAsync(_apiUri!, new(code, ClientIdProvider.GetClientId(), ClientIdProvider.GetWorkstationId()));
            // The checkbox must match the server. An initialized server needs it cleared and
            // completes at once. An uninitialized one needs it checked and continues to bootstrap.
            if (_discovery!.BootstrapState == "INITIALIZED")
            {
                if (_createInitialAdmin.IsChecked) throw new InvalidDataException("Dieser Server ist bereits eingerichtet. Deaktivieren Sie ‚Erstinstallation‘, damit dieser Client ohne neue Benutzeranlage verbunden wird.");
                _deviceAuthorized = true;
                Complete();
                return;
            }
            if (!_createInitialAdmin.IsChecked) throw new InvalidDataException("Dieser Server ist noch nicht initialisiert. Aktivieren Sie ‚Erstinstallation‘, damit der initiale Administrator angelegt wird.");
            _deviceAuthorized = true;
            // Locks the mode once it has been accepted, because the bootstrap step depends on it.
            _createInitialAdmin.IsEnabled = false;
            _deviceFields.IsVisible = false;
            _bootstrapFields.IsVisible = true;
            _action.Text="FireDB initialisieren";
            _status.Text="Gerät berechtigt. Der neue FireDB-Server kann jetzt initialisiert und der erste Administrator angelegt werden.";
            _idempotencyKey = Guid.NewGuid();
        }
        finally { _deviceCode.Text = string.Empty; }
    }
    private async Task BootstrapAsync()
    {
        // Runs before the product-key check. Two empty or null fields count as matching.
        if (_password.Text != _passwordRepeat.Text) throw new ArgumentException("Die Passwörter stimmen nicht überein.");
        // The key must be 8 to 256 characters after trimming.
        if (string.IsNullOrWhiteSpace(_productKey.Text) || _productKey.Text!.Trim().Length is < 8 or > 256) throw new ArgumentException("Bitte einen Produkt-Key im bereitgestellten Format eingeben.");
        var username = _username.Text?.Trim() ?? string.Empty;
        var password = _password.Text ?? string.Empty;
        try
        {
            Client.Authentication.AuthSession session;
            // Bootstrap and login get 20 seconds, longer than the 8 seconds used for discovery and
            // device checks.
            using var setup = new HttpClient { Timeout=TimeSpan.FromSeconds(20) };
            await new Client.Installer.BootstrapApiClient(setup).InitializeAsync(_apiUri!, new(_bootstrapCode.Text?.Trim() ?? string.Empty, _productKey.Text.Trim(), username, password), _idempotencyKey);
            // This client uses the server address, not the API base. It is reused for login and
            // for the rights checks that follow.
            using var http = new HttpClient { BaseAddress=_serverUri, Timeout=TimeSpan.FromSeconds(20) };
            var clientId=ClientIdProvider.GetClientId(); var deviceId=ClientIdProvider.GetWorkstationId();
            session = await new Client.Api.AuthApiClient(http, clientId).LoginAsync(new() { Username=username, Password=password, DeviceId=deviceId});
            var user = session.User;
            // By this point the administrator already exists on the server, so the message tells
            // the user to log in later instead of setting up again.
            if (user is null || string.IsNullOrWhiteSpace(user.UserId)) throw new InvalidDataException("Der Administrator wurde angelegt, aber die Anmeldung lieferte keine vollständigen Benutzerdaten. Bitte FireDB neu starten und mit dem angelegten Administrator anmelden.");
            SessionState.Token = session.AccessToken;
            // If the server sends no values, the display name falls back to the typed username and
            // the role to "Admin".
            SessionState.SetCurrentUser(new SessionUser { MitgliedId = user.UserId, DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? username : user.DisplayName, Role = string.IsNullOrWhiteSpace(user.Role) ? "Admin" : user.Role });
            // Headers are added only after login, because the access-control calls need the new
            // token.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Id", clientId);
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Workstation-Id", deviceId);
            var accessClient = new Client.Api.AccessControlApiClient(http);
            var access = await accessClient.GetMeAsync() ?? throw new InvalidDataException("Die Administratorrechte konnten nach der Einrichtung nicht geprüft werden.");
            // Collects the display name of each catalog target that is missing from the user's
            // allowed targets. Ids are compared with ordinal, case-sensitive matching.
            var missing = (await accessClient.GetCatalogAsync()).Where(target => !access.AllowedTargets.Contains(target.TargetId, StringComparer.Ordinal)).Select(target => target.DisplayName).ToList();
            // Both the system.admin role and every catalog target are required. On failure,
            // Complete is skipped, so no configuration is saved.
            if (!access.Roles.Contains("system.admin", StringComparer.Ordinal) || missing.Count > 0)
                throw new InvalidDataException("Der initiale Benutzer wurde nicht mit vollständigen globalen Administratorrechten angelegt. Die Einrichtung wurde nicht abgeschlossen.");
            Complete();
        }
        finally
        {
            // Runs on success and on failure. After a failure the bootstrap code, product key and
            // passwords must be entered again, while the username stays.
            ClearSecrets();
        }
    }
    private void Complete()
    {
        // Relies on discovery having set both addresses and _discovery before any path reaches
        // this call.
        _configuration.Save(_serverUri!, _apiUri!, _discovery!.ServerId, _discovery.DisplayName);
        ClearSecrets();
        // Raised last, after the settings are stored and the fields cleared.
        Completed?.Invoke(this, EventArgs.Empty);
    }
    private void ClearSecrets()
    {
        // Clears only the secret fields. The server address and username keep their text.
        _deviceCode.Text = _bootstrapCode.Text = _productKey.Text = _password.Text = _passwordRepeat.Text = "";
    }
    private static bool IsDevelopmentHttpAllowed() => string.Equals(Environment.GetEnvironmentVariable("FIREDB_ALLOW_INSECURE_DEVELOPMENT_HTTP"), "1", StringComparison.Ordinal);
}

using System.Collections.ObjectModel;
using FELIS.Module.Services;
using FireDB.Shared.DTOs.Messaging;
using FireDB.Shared.Enums;
using Microsoft.Maui.Controls.Shapes;

namespace FELIS.Module.Popups;

public sealed class FelisNachrichtenOverlayPopup : ContentView
{
    private readonly IFelisMessagingService _messagingService;
    private readonly Func<string> _einsatznummerProvider;
    private readonly ObservableCollection<PlatformMessageParticipantDto> _participants = new();
    private readonly ObservableCollection<FelisMessageListItem> _messages = new();
    private readonly ObservableCollection<FelisOutboxListItem> _outboxItems = new();
    private readonly Picker _recipientPicker;
    private readonly Editor _messageEditor;
    private readonly Label _statusLabel;
    private readonly Label _realtimeStatusLabel;
    private readonly Label _outboxStatusLabel;
    private readonly Label _photoLabel;
    private readonly CollectionView _messageList;
    private readonly CollectionView _outboxList;
    private FileResult? _selectedPhoto;
    private bool _disposed;
    private bool _refreshInProgress;
    /// <summary>
    /// Hidden message IDs are compared case-insensitively. They only filter the local history list
    /// and are never sent to the server.
    /// </summary>
    private readonly HashSet<string> _hiddenMessageIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first timer tick run a refresh at once instead of waiting another five
    /// seconds.
    /// </summary>
    private DateTimeOffset _lastMessagingConsistencyCheck = DateTimeOffset.MinValue;
    private const string HiddenMessagesPreferenceKey = "FELIS.Messaging.HiddenMessageIds";

    public FelisNachrichtenOverlayPopup(IFelisMessagingService messagingService, Func<string> einsatznummerProvider)
    {
        _messagingService = messagingService;
        _einsatznummerProvider = einsatznummerProvider;
        LoadHiddenMessageIds();

        BackgroundColor = Color.FromArgb("#99000000");
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;

        _recipientPicker = new Picker
        {
            Title = "Empfaenger auswaehlen",
            ItemsSource = _participants,
            ItemDisplayBinding = new Binding(nameof(PlatformMessageParticipantDto.DisplayName)),
            BackgroundColor = Colors.White,
            TextColor = Colors.Black,
            HeightRequest = 48
        };

        _messageEditor = new Editor
        {
            Placeholder = "Nachricht eingeben",
            AutoSize = EditorAutoSizeOption.TextChanges,
            BackgroundColor = Colors.White,
            TextColor = Colors.Black,
            MinimumHeightRequest = 150
        };
        _photoLabel = new Label
        {
            Text = "Kein Foto ausgewaehlt",
            TextColor = Color.FromArgb("#4B5563"),
            FontSize = 13
        };

        _statusLabel = new Label
        {
            Text = "Bereit.",
            TextColor = Color.FromArgb("#374151"),
            FontSize = 13
        };

        _realtimeStatusLabel = new Label
        {
            Text = "Nachrichten: Polling aktiv",
            TextColor = Color.FromArgb("#166534"),
            FontSize = 13,
            FontAttributes = FontAttributes.Bold
        };

        _outboxStatusLabel = new Label
        {
            Text = "Ausstehende Uebertragungen: 0",
            TextColor = Color.FromArgb("#4B5563"),
            FontSize = 13
        };

        _messageList = new CollectionView
        {
            ItemsSource = _messages,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemTemplate = CreateMessageTemplate()
        };
        _messageList.SelectionChanged += MessageList_SelectionChanged;

        _outboxList = new CollectionView
        {
            ItemsSource = _outboxItems,
            HeightRequest = 128,
            ItemTemplate = CreateOutboxTemplate()
        };

        Content = BuildLayout();

        _messagingService.IncomingMessageReceived += MessagingService_IncomingMessageReceived;
        _messagingService.AcknowledgementReceived += MessagingService_AcknowledgementReceived;
        _messagingService.RealtimeStateChanged += MessagingService_RealtimeStateChanged;
        Loaded += async (_, _) => await LoadAsync();

        // This timer ticks every five seconds on the UI dispatcher. Returning false after
        // DisposeOverlay stops it, so it keeps running until the next tick after disposal.
        Dispatcher.StartTimer(TimeSpan.FromSeconds(5), () =>
        {
            if (_disposed)
            {
                return false;
            }

            // Only this timer updates the timestamp. Refreshes started by realtime state changes
            // do not push back the next timer refresh.
            if (DateTimeOffset.UtcNow - _lastMessagingConsistencyCheck >= TimeSpan.FromSeconds(5))
            {
                _lastMessagingConsistencyCheck = DateTimeOffset.UtcNow;
                // Fire-and-forget is used here. Overlapping runs are dropped by the
                // _refreshInProgress guard in RefreshHistoryTickAsync.
                _ = RefreshHistoryTickAsync();
            }

            return true;
        });
    }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// The realtime connection starts first, so the status label shows the new state before the
    /// slower participant, history and outbox loads.
    /// </summary>
    public async Task LoadAsync()
    {
        await _messagingService.StartRealtimeAsync(CurrentEinsatznummer());
        UpdateRealtimeStatus();
        await LoadParticipantsAsync();
        await LoadMessagesAsync();
        await RefreshOutboxAsync();
    }

    /// <summary>
    /// The service outlives the overlay. Without unsubscribing, incoming messages and
    /// acknowledgements would keep opening dialogs from a closed overlay.
    /// </summary>
    public void DisposeOverlay()
    {
        _disposed = true;
        _messagingService.IncomingMessageReceived -= MessagingService_IncomingMessageReceived;
        _messagingService.AcknowledgementReceived -= MessagingService_AcknowledgementReceived;
        _messagingService.RealtimeStateChanged -= MessagingService_RealtimeStateChanged;
    }

    private void MessagingService_RealtimeStateChanged(
        object? sender,
        PlatformMessagingRealtimeConnectionState state)
    {
        Dispatcher.Dispatch(() =>
        {
            UpdateRealtimeStatus();

            // Intervall-Historien-Reconcile ist ohnehin eingehaengt; ein
            // Transportwechsel stoert den 5-Sekunden-Takt daher nicht.
            _ = RefreshHistoryTickAsync();
        });
    }

    /// <summary>
    /// This is a periodic reconcile: it pulls incoming messages, then the outbox, then the history.
    /// The history is loaded last so it includes whatever CheckIncomingAsync just received.
    /// </summary>
    private async Task RefreshHistoryTickAsync()
    {
        // Every caller runs on the UI dispatcher, so a plain bool is enough to skip a refresh
        // while one is still awaiting.
        if (_refreshInProgress)
        {
            return;
        }

        _refreshInProgress = true;
        try
        {
            await _messagingService.CheckIncomingAsync(CurrentEinsatznummer());
            await RefreshOutboxAsync();
            // The status label is left untouched here so that background ticks do not overwrite
            // user-facing results such as "Nachricht gesendet."
            await LoadMessagesAsync(updateStatusLabel: false);
        }
        finally
        {
            // The flag is reset in finally so that one failing refresh does not block all later
            // ticks.
            _refreshInProgress = false;
        }
    }

    private void UpdateRealtimeStatus()
    {
        // Any state not listed here, including the plain polling mode, falls back to the polling
        // text.
        _realtimeStatusLabel.Text = _messagingService.RealtimeState switch
        {
            PlatformMessagingRealtimeConnectionState.Connected =>
                "Nachrichten: Echtzeit verbunden",
            PlatformMessagingRealtimeConnectionState.Connecting =>
                "Nachrichten: Verbindung wird aufgebaut",
            PlatformMessagingRealtimeConnectionState.Reconnecting =>
                "Nachrichten: Reconnect",
            PlatformMessagingRealtimeConnectionState.AuthenticationRequired =>
                "Nachrichten: FireDB-Anmeldung erforderlich",
            PlatformMessagingRealtimeConnectionState.RegistrationInvalid =>
                "Nachrichten: FELIS-Registrierung ungueltig",
            PlatformMessagingRealtimeConnectionState.Offline =>
                "Nachrichten: Offline",
            _ =>
                "Nachrichten: Polling aktiv"
        };
    }

    private View BuildLayout()
    {
        var closeButton = new Button
        {
            Text = "Schliessen",
            BackgroundColor = Color.FromArgb("#6B7280"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 42,
            CornerRadius = 10
        };
        closeButton.Clicked += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        var registerButton = new Button
        {
            Text = "FELIS registrieren",
            BackgroundColor = Color.FromArgb("#166534"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 42,
            CornerRadius = 10
        };
        registerButton.Clicked += RegisterFelis_Clicked;

        var refreshButton = new Button
        {
            Text = "Aktualisieren",
            BackgroundColor = Color.FromArgb("#2563EB"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 42,
            CornerRadius = 10
        };
        refreshButton.Clicked += async (_, _) => await LoadAsync();

        var photoButton = new Button
        {
            Text = "Foto auswaehlen",
            BackgroundColor = Color.FromArgb("#4B5563"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 48,
            CornerRadius = 12
        };
        photoButton.Clicked += SelectPhoto_Clicked;

        var sendButton = new Button
        {
            Text = "Senden",
            BackgroundColor = Color.FromArgb("#7C3AED"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            FontSize = 18,
            HeightRequest = 56,
            CornerRadius = 14
        };
        sendButton.Clicked += Send_Clicked;

        var sendAllButton = new Button
        {
            Text = "Senden an Alle",
            BackgroundColor = Color.FromArgb("#2563EB"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            HeightRequest = 56,
            CornerRadius = 14
        };
        sendAllButton.Clicked += SendAll_Clicked;

        var retryAllButton = new Button
        {
            Text = "Alle erneut senden",
            BackgroundColor = Color.FromArgb("#4B5563"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 42,
            CornerRadius = 10
        };
        retryAllButton.Clicked += RetryAllOutbox_Clicked;

        var leftContent = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                CreateLabel("Nachricht erstellen", 22, true),
                CreateLabel(
                    CurrentEinsatznummer() is null
                        ? "Allgemeine Nachricht"
                        : $"Einsatz: {CurrentEinsatznummer()}",
                    14,
                    false),
                _recipientPicker,
                _messageEditor,
                photoButton,
                _photoLabel,
                new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star)
                    },
                    ColumnSpacing = 10,
                    Children =
                    {
                        sendButton,
                        sendAllButton.Column(1)
                    }
                },
                _statusLabel,
                _realtimeStatusLabel
            }
        };

        var rightContent = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 10,
            Children =
            {
                CreateLabel("Nachrichtenhistorie", 22, true),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        refreshButton,
                        retryAllButton
                    }
                }.Row(1),
                new VerticalStackLayout
                {
                    Spacing = 6,
                    Children =
                    {
                        _outboxStatusLabel,
                        _outboxList
                    }
                }.Row(2),
                _messageList.Row(3)
            }
        };

        var contentGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(0.42, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.58, GridUnitType.Star))
            },
            RowSpacing = 16,
            ColumnSpacing = 18,
            Padding = 24,
            BackgroundColor = Color.FromArgb("#F5F0E8"),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Children =
                    {
                        CreateLabel("FELIS-Nachrichten", 28, true),
                        registerButton.Column(1),
                        closeButton.Column(2)
                    }
                }.ColumnSpan(2),
                leftContent.Row(1),
                rightContent.Row(1).Column(1)
            }
        };

        return new Border
        {
            Stroke = Color.FromArgb("#FFFFFF"),
            StrokeThickness = 2,
            StrokeShape = new RoundRectangle
            {
                CornerRadius = 18
            },
            Margin = 48,
            Content = contentGrid
        };
    }

    private static Label CreateLabel(string text, double fontSize, bool bold)
    {
        return new Label
        {
            Text = text,
            FontSize = fontSize,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            TextColor = Color.FromArgb("#111827")
        };
    }

    private static string FormatTimestamp(DateTimeOffset? value)
    {
        // A missing timestamp is shown as "-". Values are converted to local time before
        // formatting.
        return value?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "-";
    }

    private static DataTemplate CreateMessageTemplate()
    {
        return new DataTemplate(() =>
        {
            var directionLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#111827"),
                FontSize = 15
            };
            directionLabel.SetBinding(Label.TextProperty, nameof(FelisMessageListItem.DirectionText));

            var bodyLabel = new Label
            {
                TextColor = Color.FromArgb("#1F2937"),
                FontSize = 14,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            bodyLabel.SetBinding(Label.TextProperty, nameof(FelisMessageListItem.BodyPreview));

            var metaLabel = new Label
            {
                TextColor = Color.FromArgb("#4B5563"),
                FontSize = 12
            };
            metaLabel.SetBinding(Label.TextProperty, nameof(FelisMessageListItem.MetaText));

            var statusLabel = new Label
            {
                TextColor = Color.FromArgb("#7C2D12"),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold
            };
            statusLabel.SetBinding(Label.TextProperty, nameof(FelisMessageListItem.StatusText));

            var attachmentLabel = new Label
            {
                TextColor = Color.FromArgb("#166534"),
                FontSize = 12
            };
            attachmentLabel.SetBinding(Label.TextProperty, nameof(FelisMessageListItem.AttachmentText));

            var replyLabel = new Label
            {
                TextColor = Color.FromArgb("#1D4ED8"),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            replyLabel.SetBinding(Label.TextProperty, nameof(FelisMessageListItem.ReplyText));
            replyLabel.SetBinding(IsVisibleProperty, nameof(FelisMessageListItem.HasReply));

            return new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = 12,
                Stroke = Color.FromArgb("#D1D5DB"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                BackgroundColor = Colors.White,
                Content = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(new GridLength(0.42, GridUnitType.Star))
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 12,
                    RowSpacing = 4,
                    Children =
                    {
                        directionLabel,
                        bodyLabel.Row(1).ColumnSpan(2),
                        metaLabel.Row(2),
                        statusLabel.Row(3),
                        attachmentLabel.Row(3).Column(1),
                        replyLabel.Row(2).Column(1)
                    }
                }
            };
        });
    }

    private DataTemplate CreateOutboxTemplate()
    {
        return new DataTemplate(() =>
        {
            var titleLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#111827"),
                FontSize = 13
            };
            titleLabel.SetBinding(Label.TextProperty, nameof(FelisOutboxListItem.Title));

            var detailLabel = new Label
            {
                TextColor = Color.FromArgb("#4B5563"),
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            detailLabel.SetBinding(Label.TextProperty, nameof(FelisOutboxListItem.Detail));

            var retryButton = new Button
            {
                Text = "Erneut",
                BackgroundColor = Color.FromArgb("#4B5563"),
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold,
                HeightRequest = 34,
                CornerRadius = 8
            };
            // The outbox ID travels as CommandParameter because one shared Clicked handler serves
            // every row.
            retryButton.SetBinding(Button.CommandParameterProperty, nameof(FelisOutboxListItem.OutboxId));
            retryButton.Clicked += RetryOutbox_Clicked;

            return new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = 10,
                Stroke = Color.FromArgb("#D1D5DB"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                BackgroundColor = Colors.White,
                Content = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    Children =
                    {
                        titleLabel,
                        retryButton.Column(1),
                        detailLabel.Row(1).ColumnSpan(2)
                    }
                }
            };
        });
    }

    /// <summary>
    /// The list is cleared before the await. If loading fails, the picker stays empty and the error
    /// is shown in the status label.
    /// </summary>
    private async Task LoadParticipantsAsync()
    {
        try
        {
            _participants.Clear();
            var participants = await _messagingService.GetParticipantsAsync(CurrentEinsatznummer());
            // The picker lists only FireBuddy devices and never this instance itself. Online
            // devices come first, then entries are sorted by display name.
            foreach (var participant in participants
                .Where(x => !x.ParticipantId.Equals(_messagingService.OwnParticipantId, StringComparison.OrdinalIgnoreCase))
                .Where(x => x.ParticipantType == PlatformParticipantType.FireBuddy)
                .OrderByDescending(x => x.IsOnline)
                .ThenBy(x => x.DisplayName))
            {
                _participants.Add(participant);
            }

            // An empty result is not an error, but Senden an Alle is refused later while this list
            // is empty.
            if (_participants.Count == 0)
            {
                _statusLabel.Text = "Keine registrierten FireBuddy-Devices gefunden.";
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Empfaenger konnten nicht geladen werden: {FormatMessagingError(ex)}";
        }
    }

    private Task LoadMessagesAsync()
    {
        return LoadMessagesAsync(updateStatusLabel: true);
    }

    /// <summary>
    /// updateStatusLabel is false for background refreshes so that they neither report counts nor
    /// report errors.
    /// </summary>
    private async Task LoadMessagesAsync(bool updateStatusLabel)
    {
        try
        {
            _messages.Clear();
            var messages = await _messagingService.GetMessagesAsync(CurrentEinsatznummer(), false);
            // Locally hidden messages are filtered out before sorting. The newest message is shown
            // first.
            foreach (var message in messages
                .Where(x => !_hiddenMessageIds.Contains(x.MessageId))
                .OrderByDescending(x => x.CreatedAtUtc)
                .Select(x => new FelisMessageListItem(x, _messagingService.OwnParticipantId)))
            {
                _messages.Add(message);
            }

            if (updateStatusLabel)
            {
                // The count text changes wording for one message, e.g. "1 Nachricht geladen."
                // versus "3 Nachrichten geladen.".
                _statusLabel.Text = _messages.Count == 1
                    ? "1 Nachricht geladen."
                    : $"{_messages.Count} Nachrichten geladen.";
            }
        }
        catch (Exception ex)
        {
            if (updateStatusLabel)
            {
                _statusLabel.Text = $"Nachrichten konnten nicht geladen werden: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// There is no catch here, so failures reach the caller. The refresh tick lets them propagate;
    /// the retry handlers show them in the status label.
    /// </summary>
    private async Task RefreshOutboxAsync()
    {
        _outboxItems.Clear();
        var items = await _messagingService.GetOutboxItemsAsync();
        foreach (var item in items.Select(x => new FelisOutboxListItem(x)))
        {
            _outboxItems.Add(item);
        }

        // The outbox list is hidden while nothing is pending, which leaves the space to the
        // history.
        _outboxList.IsVisible = _outboxItems.Count > 0;
        _outboxStatusLabel.Text = _outboxItems.Count == 0
            ? "Ausstehende Uebertragungen: 0"
            : $"Ausstehende Uebertragungen: {_outboxItems.Count}";
    }

    private async void SelectPhoto_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Foto auswaehlen",
                FileTypes = FilePickerFileType.Images
            });

            // A cancelled picker returns null, which clears any earlier selection.
            _selectedPhoto = result;
            _photoLabel.Text = _selectedPhoto is null
                ? "Kein Foto ausgewaehlt"
                : _selectedPhoto.FileName;
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Foto konnte nicht ausgewaehlt werden: {ex.Message}";
        }
    }

    private async void RegisterFelis_Clicked(object? sender, EventArgs e)
    {
        // The overlay's own window is preferred. The first application window is used only when
        // the overlay is not attached to one.
        var page = Window?.Page
            ?? Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
        {
            _statusLabel.Text = "Registrierungsdialog konnte nicht geoeffnet werden.";
            return;
        }

        // Reading the current registration may fail without a FireDB login. The dialog then treats
        // the instance as unregistered.
        FelisInstanceRegistrationReadDto? previous = null;
        try
        {
            previous = await _messagingService.GetCurrentRegistrationAsync();
        }
        catch
        {
            // Ohne FireDB-Anmeldung kann noch keine bestehende Registrierung gelesen werden.
        }

        var current = previous is null
            ? "Noch nicht registriert"
            : $"Registriert als: {previous.DisplayName}\nParticipant-ID: {previous.ParticipantId}\nLetzter Kontakt: {FormatTimestamp(previous.LastSeenAtUtc)}";
        var displayName = await page.DisplayPromptAsync(
            "FELIS-Instanz registrieren",
            $"Instanz-ID: {_messagingService.InstanceId}\n" +
            $"Workstation: {_messagingService.WorkstationId}\n" +
            $"Participant-ID: felis:{_messagingService.InstanceId}\n" +
            $"Status: {current}\n\n" +
            "Eindeutigen Namen eingeben, z. B. ELW oder Wache:",
            "Registrieren",
            "Abbrechen",
            maxLength: 120,
            initialValue: previous?.DisplayName ?? string.Empty);
        // An empty or cancelled prompt does not register anything. It leads to the delete option
        // only when a registration already exists.
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            try
            {
                // The name is trimmed before registering. The prompt caps it at 120 characters.
                var registered = await _messagingService.RegisterInstanceAsync(displayName.Trim());
                _statusLabel.Text = $"FELIS registriert: {registered.DisplayName}";
                // Everything is reloaded after registering, because participants, the own
                // participant ID and the realtime state may have changed.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                _statusLabel.Text = $"FELIS-Registrierung fehlgeschlagen: {FormatMessagingError(ex)}";
            }
            return;
        }

        if (previous is null)
        {
            return;
        }

        var action = await page.DisplayActionSheet(
            "Bestehende FELIS-Registrierung",
            "Schliessen",
            "Registrierung loeschen",
            "Beibehalten");
        // The action sheet returns the button text, so this check must match the destruction label
        // exactly.
        if (action != "Registrierung loeschen")
        {
            return;
        }

        try
        {
            await _messagingService.DeleteRegistrationAsync();
            _statusLabel.Text = "FELIS-Registrierung geloescht.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"FELIS-Registrierung konnte nicht geloescht werden: {FormatMessagingError(ex)}";
        }
    }

    private async void Send_Clicked(object? sender, EventArgs e)
    {
        // Senden needs an explicit recipient. There is no fallback to all recipients.
        if (_recipientPicker.SelectedItem is not PlatformMessageParticipantDto recipient)
        {
            _statusLabel.Text = "Bitte Empfaenger auswaehlen.";
            return;
        }

        await SendToRecipientsAsync([recipient]);
    }

    private async void SendAll_Clicked(object? sender, EventArgs e)
    {
        if (_participants.Count == 0)
        {
            _statusLabel.Text = "Keine Empfaenger fuer Senden an Alle verfuegbar.";
            return;
        }

        // A snapshot of the list is taken so a later reload of _participants cannot change the
        // recipients mid-send.
        await SendToRecipientsAsync(_participants.ToList());
    }

    /// <summary>
    /// One message is sent to one or many recipients, with an optional photo. A body is required
    /// even when a photo is attached.
    /// </summary>
    private async Task SendToRecipientsAsync(IReadOnlyList<PlatformMessageParticipantDto> recipients)
    {
        var body = (_messageEditor.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(body))
        {
            _statusLabel.Text = "Bitte Nachricht eingeben.";
            return;
        }

        try
        {
            var create = new PlatformMessageCreateDto
            {
                MessageType = PlatformMessageType.Information,
                Einsatznummer = CurrentEinsatznummer(),
                BodyText = body,
                RecipientIds = recipients.Select(x => x.ParticipantId).ToArray(),
                ClientMessageId = Guid.NewGuid().ToString("N"),
                CapturedAtUtc = DateTimeOffset.UtcNow
            };

            if (_selectedPhoto is null)
            {
                // One recipient uses the single send path. Everything else goes through
                // SendToAllAsync with the full recipient list.
                if (recipients.Count == 1)
                {
                    await _messagingService.SendAsync(create);
                }
                else
                {
                    await _messagingService.SendToAllAsync(create, recipients);
                }
            }
            else
            {
                // The photo stream stays open only for the duration of the send call.
                await using var photo = await _selectedPhoto.OpenReadAsync();
                if (recipients.Count == 1)
                {
                    await _messagingService.SendAsync(
                        create,
                        photo,
                        _selectedPhoto.FileName,
                        _selectedPhoto.ContentType);
                }
                else
                {
                    await _messagingService.SendToAllAsync(
                        create,
                        recipients,
                        photo,
                        _selectedPhoto.FileName,
                        _selectedPhoto.ContentType);
                }
            }

            // The editor and photo are reset only after success. On failure the user keeps the
            // text and the selected photo.
            _messageEditor.Text = string.Empty;
            _selectedPhoto = null;
            _photoLabel.Text = "Kein Foto ausgewaehlt";
            _statusLabel.Text = "Nachricht gesendet.";
            await LoadMessagesAsync();
            await RefreshOutboxAsync();
        }
        catch (Exception ex)
        {
            // The status text tells the user the message was stored locally. The outbox is then
            // reloaded so the pending entry and its retry button appear.
            _statusLabel.Text = $"Nachricht wurde lokal gespeichert: {FormatMessagingError(ex)}";
            await RefreshOutboxAsync();
        }
    }

    /// <summary>
    /// Passing null retries every pending outbox entry. Exceptions from these calls are shown in
    /// the status label.
    /// </summary>
    private async void RetryAllOutbox_Clicked(object? sender, EventArgs e)
    {
        try
        {
            await _messagingService.RetryOutboxAsync(null);
            await RefreshOutboxAsync();
            await LoadMessagesAsync();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Erneutes Senden fehlgeschlagen: {FormatMessagingError(ex)}";
        }
    }

    private async void RetryOutbox_Clicked(object? sender, EventArgs e)
    {
        // The handler ignores clicks whose row has no string outbox ID bound.
        if (sender is Button button
            && button.CommandParameter is string outboxId)
        {
            try
            {
                await _messagingService.RetryOutboxAsync(outboxId);
                await RefreshOutboxAsync();
                await LoadMessagesAsync();
            }
            catch (Exception ex)
            {
                _statusLabel.Text = $"Erneutes Senden fehlgeschlagen: {FormatMessagingError(ex)}";
            }
        }
    }

    private static string FormatMessagingError(Exception ex)
    {
        // A 401 from the API means the FireDB login is missing. The message tells the user to log
        // in and register again instead of showing the raw error.
        if (ex is FireDB.Client.Http.ApiException api
            && api.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return "FireDB ist nicht angemeldet. Bitte zuerst in FireDB einloggen und FELIS danach erneut registrieren.";
        }

        if (ex is FireDB.Client.Api.FireBuddyDeviceCredentialRejectedException)
        {
            return "FireDB-Anmeldung erforderlich. Nachrichten werden nach erfolgreicher Anmeldung uebertragen.";
        }

        return ex.Message;
    }

    private async void MessageList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selected = e.CurrentSelection.FirstOrDefault() as FelisMessageListItem;
        // The selection is cleared at once so that the same message can be tapped again. The
        // SelectionChanged event this raises has an empty selection and returns at the null check.
        _messageList.SelectedItem = null;

        if (selected is null)
        {
            return;
        }

        // Incoming messages that need confirmation get the acknowledgement sheet first. Cancelling
        // it, or sending an empty reply, falls through to the normal detail sheet.
        if (selected.IsIncoming && selected.RequiresAcknowledgement)
        {
            try
            {
                // A failed display report is queued, so the outbox is reloaded to show it.
                await _messagingService.MarkDisplayedAsync(selected.Message.MessageId);
            }
            catch
            {
                _statusLabel.Text = "Anzeige-Status wird uebertragen, sobald der Server erreichbar ist.";
                await RefreshOutboxAsync();
            }

            var action = await DisplayActionSheetAsync(
                "Neue Nachricht",
                "Schliessen",
                null,
                "Verstanden",
                "Verstanden und Antworten",
                "Loeschen");
            if (action == "Loeschen")
            {
                HideMessage(selected.Message.MessageId);
                await LoadMessagesAsync();
                return;
            }
            else if (action == "Verstanden")
            {
                await SendAcknowledgementAsync(selected.Message, null);
                await LoadMessagesAsync();
                return;
            }
            else if (action == "Verstanden und Antworten")
            {
                var replyText = await DisplayPromptAsync(
                    "Antwort",
                    "Antwort eingeben",
                    "Antwort senden",
                    "Abbrechen");
                if (!string.IsNullOrWhiteSpace(replyText))
                {
                    await SendAcknowledgementAsync(selected.Message, replyText.Trim());
                    await LoadMessagesAsync();
                    return;
                }
            }
        }

        var detailAction = await DisplayActionSheetAsync(
            selected.DirectionText,
            "Schliessen",
            null,
            "Details",
            "Loeschen");
        if (detailAction == "Loeschen")
        {
            HideMessage(selected.Message.MessageId);
            await LoadMessagesAsync();
            return;
        }

        if (detailAction == "Details")
        {
            await ShowMessagePhotoDialogAsync(
                selected.DirectionText,
                selected.Message,
                $"{selected.Message.SenderDisplayName}\n{selected.RecipientText}\n{selected.Message.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}\n\n{selected.Message.BodyText}\n\n{selected.DetailStatusText}",
                "Schliessen");
        }
    }

    private async Task ShowMessagePhotoDialogAsync(
        string title,
        PlatformMessageDto message,
        string detailText,
        string closeText)
    {
        // The details dialog falls back to a plain alert when there is no image or the download
        // fails.
        var photoBytes = await TryDownloadFirstPhotoAsync(message);
        if (photoBytes is null)
        {
            await DisplayAlertAsync(title, detailText, closeText);
            return;
        }

        if (!CanShowPopupDialog())
        {
            return;
        }

        var page = CreateMessagePhotoPage(title, detailText, photoBytes, closeText);
        // Window.Page is non-null here because CanShowPopupDialog checked it.
        await Window.Page.Navigation.PushModalAsync(page);
    }

    private async Task<byte[]?> TryDownloadFirstPhotoAsync(PlatformMessageDto message)
    {
        // The first image is taken, matched either by attachment type or by an image/ content
        // type. Further images are not shown.
        var attachment = message.Attachments.FirstOrDefault(x =>
            x.AttachmentType == PlatformAttachmentType.Photo
            || x.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
        if (attachment is null)
        {
            return null;
        }

        try
        {
            await using var stream = await _messagingService.DownloadAttachmentAsync(
                message.MessageId,
                attachment.AttachmentId);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            return memory.ToArray();
        }
        catch
        {
            return null;
        }
    }

    private static ContentPage CreateMessagePhotoPage(
        string title,
        string detailText,
        byte[] photoBytes,
        string closeText)
    {
        // The page is declared before the button so the close handler's closure can reach it. It
        // is assigned further down.
        ContentPage? page = null;
        var titleLabel = new Label
        {
            Text = title,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#111827")
        };
        var detailLabel = new Label
        {
            Text = detailText,
            FontSize = 15,
            TextColor = Color.FromArgb("#1F2937")
        };
        var image = new Image
        {
            Source = ImageSource.FromStream(() => new MemoryStream(photoBytes)),
            Aspect = Aspect.AspectFit,
            BackgroundColor = Colors.Black,
            HeightRequest = 420
        };
        var closeButton = new Button
        {
            Text = closeText,
            BackgroundColor = Color.FromArgb("#374151"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 50,
            CornerRadius = 10
        };
        closeButton.Clicked += async (_, _) =>
        {
            if (page is not null)
            {
                await page.Navigation.PopModalAsync();
            }
        };

        // Rows are assigned here because the children are added through the initializer below.
        Grid.SetRow(detailLabel, 1);
        Grid.SetRow(image, 2);
        Grid.SetRow(closeButton, 3);

        var card = new Border
        {
            Padding = 18,
            BackgroundColor = Color.FromArgb("#F9FAFB"),
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = 820,
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                },
                RowSpacing = 12,
                Children =
                {
                    titleLabel,
                    detailLabel,
                    image,
                    closeButton
                }
            }
        };

        page = new ContentPage
        {
            BackgroundColor = Color.FromArgb("#99000000"),
            Content = new Grid
            {
                Padding = 36,
                Children =
                {
                    card
                }
            }
        };
        return page;
    }

    private async Task SendAcknowledgementAsync(
        PlatformMessageDto message,
        string? replyText)
    {
        try
        {
            await _messagingService.AcknowledgeAsync(
                message.MessageId,
                new PlatformMessageAcknowledgementDto
                {
                    AcknowledgementType = string.IsNullOrWhiteSpace(replyText)
                        ? PlatformAcknowledgementType.Verstanden
                        : PlatformAcknowledgementType.VerstandenUndAntwort,
                    ReplyText = replyText,
                    AcknowledgedAtUtc = DateTimeOffset.UtcNow
                });
        }
        catch
        {
            _statusLabel.Text = "Quittierung wird uebertragen, sobald FireDB angemeldet und der Server erreichbar ist.";
            await RefreshOutboxAsync();
        }
    }

    /// <summary>
    /// Service events may arrive off the UI thread, so all dialog and list work is marshalled to
    /// the main thread.
    /// </summary>
    private async void MessagingService_IncomingMessageReceived(
        object? sender,
        PlatformMessageDto message)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await _messagingService.MarkDisplayedAsync(message.MessageId);
            }
            catch
            {
                await RefreshOutboxAsync();
            }

            // The photo or detail dialog comes first, and the acknowledgement sheet follows.
            await ShowMessagePhotoDialogAsync(
                "Neue Nachricht",
                message,
                $"{message.SenderDisplayName}\n{message.Einsatznummer ?? "Allgemeine Nachricht"}\n{message.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}\n\n{message.BodyText}",
                "Weiter");

            var action = await DisplayActionSheetAsync(
                "Quittierung",
                "Schliessen",
                null,
                "Verstanden",
                "Verstanden und Antworten");
            if (action == "Verstanden")
            {
                await SendAcknowledgementAsync(message, null);
            }
            else if (action == "Verstanden und Antworten")
            {
                var reply = await DisplayPromptAsync(
                    "Antwort",
                    "Antwort eingeben",
                    "Antwort senden",
                    "Abbrechen");
                if (!string.IsNullOrWhiteSpace(reply))
                {
                    await SendAcknowledgementAsync(message, reply.Trim());
                }
            }

            // The history is reloaded even if the user closed the sheet without acknowledging.
            await LoadMessagesAsync();
        });
    }

    private async void MessagingService_AcknowledgementReceived(
        object? sender,
        PlatformMessageRecipientDto recipient)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // A blank reply is shown as "Keine Antwort".
            var reply = string.IsNullOrWhiteSpace(recipient.ReplyText)
                ? "Keine Antwort"
                : recipient.ReplyText;
            await DisplayAlertAsync(
                "Nachricht quittiert",
                $"{recipient.RecipientDisplayName}\n{recipient.DeliveryStatus}\n{recipient.AcknowledgedAtUtc?.ToLocalTime():dd.MM.yyyy HH:mm}\n\nAntwort: {reply}",
                "OK");
            await LoadMessagesAsync();
        });
    }

    /// <summary>
    /// Returns null for a null or blank provider value. Null means a general message not bound to
    /// an Einsatz.
    /// </summary>
    private string? CurrentEinsatznummer()
    {
        var value = (_einsatznummerProvider() ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// WinUI dialogs need a XamlRoot. This returns false while the window, page or native content
    /// is not attached, so callers skip the dialog instead of throwing.
    /// </summary>
    private bool CanShowPopupDialog()
    {
        var page = Window?.Page;
        if (page is null || Window?.Handler is null || page.Handler is null)
        {
            return false;
        }

#if WINDOWS
        if (page.Handler.PlatformView is Microsoft.UI.Xaml.FrameworkElement pageElement
            && pageElement.XamlRoot is null)
        {
            return false;
        }

        if (Window.Handler.PlatformView is Microsoft.UI.Xaml.Window nativeWindow
            && nativeWindow.Content is Microsoft.UI.Xaml.FrameworkElement content
            && content.XamlRoot is null)
        {
            return false;
        }
#endif

        return true;
    }

    /// <summary>
    /// Returns null when no dialog could be shown. Callers treat that like a cancelled sheet.
    /// </summary>
    private async Task<string?> DisplayActionSheetAsync(
        string title,
        string cancel,
        string? destruction,
        params string[] buttons)
    {
        if (!CanShowPopupDialog())
        {
            return null;
        }

        try
        {
            return await Window.Page.DisplayActionSheet(title, cancel, destruction, buttons);
        }
        catch (ArgumentException ex)
            when (ex.Message.Contains("XamlRoot", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
    }

    private async Task<string?> DisplayPromptAsync(
        string title,
        string message,
        string accept,
        string cancel)
    {
        if (!CanShowPopupDialog())
        {
            return null;
        }

        try
        {
            return await Window.Page.DisplayPromptAsync(
                title,
                message,
                accept,
                cancel);
        }
        catch (ArgumentException ex)
            when (ex.Message.Contains("XamlRoot", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
    }

    private async Task DisplayAlertAsync(string title, string message, string cancel)
    {
        if (!CanShowPopupDialog())
        {
            return;
        }

        try
        {
            await Window.Page.DisplayAlert(title, message, cancel);
        }
        catch (ArgumentException ex)
            when (ex.Message.Contains("XamlRoot", StringComparison.OrdinalIgnoreCase))
        {
        }
    }

    /// <summary>
    /// The whole set is rewritten on each call as a semicolon-separated string. IDs are assumed not
    /// to contain ';'.
    /// </summary>
    private void HideMessage(string messageId)
    {
        _hiddenMessageIds.Add(messageId);
        Preferences.Set(HiddenMessagesPreferenceKey, string.Join(";", _hiddenMessageIds));
    }

    private void LoadHiddenMessageIds()
    {
        // Empty segments are dropped and the rest are trimmed, so a missing preference yields an
        // empty set.
        foreach (var id in Preferences.Get(HiddenMessagesPreferenceKey, string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            _hiddenMessageIds.Add(id);
        }
    }
}

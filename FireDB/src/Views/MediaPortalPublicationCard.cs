/*
 * Wraps a publication DTO as a bindable card. It copies the DTO's fields once and builds an author
 * line from them. It starts with a bundled placeholder image that a caller can replace with
 * downloaded bytes, raising change notifications so a bound view refreshes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FireDB.Models;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public sealed class MediaPortalPublicationCard : INotifyPropertyChanged
{
    /// <summary>
    /// Placeholder image shown until SetThumbnail runs; HasThumbnail stays false until then.
    /// </summary>
    private ImageSource _thumbnailSource = ImageSource.FromFile("btn_pressesprecher.png");

    public MediaPortalPublicationCard(MediaPortalPublicationDto dto)
    {
        Id = dto.Id;
        Title = dto.Title;
        Author = dto.Author;
        Teaser = dto.Teaser;
        ReleaseAt = dto.ReleaseAt;
        PreviewMediaId = dto.PreviewMediaId;
    }

    public string Id { get; }
    public string Title { get; }
    public string Author { get; }
    public string Teaser { get; }
    public DateTimeOffset? ReleaseAt { get; }
    public string? PreviewMediaId { get; }
    /// <summary>
    /// With a release date, appends it as day.month.year after a middle dot; without one, shows
    /// only the author.
    /// </summary>
    public string AuthorLine => ReleaseAt is { } r ? $"{Author} · {r:dd.MM.yyyy}" : Author;

    public bool HasThumbnail { get; private set; }

    public ImageSource ThumbnailSource
    {
        get => _thumbnailSource;
        private set
        {
            _thumbnailSource = value;
            OnPropertyChanged();
        }
    }

    public void SetThumbnail(byte[] bytes)
    {
        HasThumbnail = true;
        // The factory wraps the captured array in a new stream whenever the image is loaded, so
        // the array must stay unchanged afterwards.
        ThumbnailSource = ImageSource.FromStream(() => new MemoryStream(bytes));
        // HasThumbnail's setter raises no notification, so it is raised here by hand.
        OnPropertyChanged(nameof(HasThumbnail));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

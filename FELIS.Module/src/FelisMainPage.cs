using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui;
using Microsoft.Maui.Controls;

#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
#endif

using CommunityToolkit.Maui.Core;
#if WINDOWS
using WinRT;
using Windows.UI.Input.Preview.Injection;
using Windows.Foundation;
using Window = Microsoft.Maui.Controls.Window;
using Application = Microsoft.Maui.Controls.Application;
using Microsoft.Extensions.DependencyInjection;
#endif

namespace FELIS.Module
{
  public partial class FelisMainPage : global::Microsoft.Maui.Controls.ContentPage
  {
    public enum ToolCategory
    { All, Vehicles, Dv102 }

    private enum MapTarget
    { Small, Big, Both }

    // Card layout for a single journal event.
    private static DataTemplate CreateJournalEventTemplate()
    {
      return new DataTemplate(() =>
      {
        var timeLabel = new Label();
        timeLabel.SetBinding(Label.TextProperty, nameof(JournalEventVm.LocalTimeText));
        timeLabel.SetBinding(Label.TextColorProperty, nameof(JournalEventVm.TimeTextColor));

        var badgeLabel = new Label();
        badgeLabel.SetBinding(Label.TextProperty, nameof(JournalEventVm.BadgeText));

        var badge = new Border { Content = badgeLabel };
        badge.SetBinding(VisualElement.IsVisibleProperty, nameof(JournalEventVm.ShowBadge));

        var messageLabel = new Label();
        messageLabel.SetBinding(Label.TextProperty, nameof(JournalEventVm.Message));
        messageLabel.SetBinding(Label.TextColorProperty, nameof(JournalEventVm.MessageTextColor));

        var header = new HorizontalStackLayout { Children = { timeLabel, badge } };
        var body = new VerticalStackLayout { Children = { header, messageLabel } };

        var card = new Border { Content = body };
        card.SetBinding(VisualElement.BackgroundColorProperty, nameof(JournalEventVm.CardBackground));
        return card;
      });
    }
  }
}

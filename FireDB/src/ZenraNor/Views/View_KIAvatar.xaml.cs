/*
 * Builds the item template for knowledge hits: each item becomes a vertical stack of four labels,
 * bound to the item's title, source identifier, score text and snippet.
 */
using ZenraNor.KIAvatar;
using ZenraNor.PIM.Forms.Models;
using ZenraNor.PIM.Pcl.Viewmodels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace ZenraNor.Views
{
    public partial class View_KIAvatar : ContentView
    {
        private static DataTemplate CreateKnowledgeHitTemplate()
        {
            // MAUI runs this factory once for each item view it creates, so every item gets its
            // own labels, bound against that item.
            return new DataTemplate(() =>
            {
                var titleLabel = new Label();
                // nameof ties each binding path to the real property name, so renaming a
                // KnowledgeHitDisplay property updates the binding too.
                titleLabel.SetBinding(Label.TextProperty, nameof(KnowledgeHitDisplay.Title));

                var sourceLabel = new Label();
                sourceLabel.SetBinding(Label.TextProperty, nameof(KnowledgeHitDisplay.SourceId));

                var scoreLabel = new Label();
                scoreLabel.SetBinding(Label.TextProperty, nameof(KnowledgeHitDisplay.ScoreText));

                var snippetLabel = new Label();
                snippetLabel.SetBinding(Label.TextProperty, nameof(KnowledgeHitDisplay.Snippet));

                // The order of Children sets the display order from top to bottom.
                return new VerticalStackLayout
                {
                    Children =
                    {
                        titleLabel,
                        sourceLabel,
                        scoreLabel,
                        snippetLabel
                    }
                };
            });
        }
    }
}

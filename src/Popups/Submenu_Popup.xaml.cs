/*
 * Popup control of social-media buttons. Each click handler opens its URL from the app
 * configuration's SocialLinksSettings through the shell and then collapses the popup. The settings
 * are read once in the constructor from the application's service provider, so App must have built
 * Services before this control is created. A handler does nothing when its URL is null, empty or
 * whitespace.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalnerex.Enums;
using Dalnerex.Library;
using Dalnerex.Settings;

namespace Dalnerex.Popups;

public partial class Submenu_Popup : UserControl
{
    private readonly SocialLinksSettings _socialLinksSettings;

    public Submenu_Popup()
    {
        InitializeComponent();

        // GetRequiredService throws if IOptions<AppSettings> is not registered, so a missing
        // registration fails when the popup is created, not on a click.
        var appSettings = ((App)Application.Current).Services.GetRequiredService<IOptions<AppSettings>>();
        _socialLinksSettings = appSettings.Value.SocialLinksSettings;
    }

    private void ButtonDiscord_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_socialLinksSettings.DiscordUrl))
        {
            // UseShellExecute makes the operating system open the URL with its registered handler
            // instead of treating the string as an executable path.
            var psi = new ProcessStartInfo(_socialLinksSettings.DiscordUrl)
            {
                UseShellExecute = true
            };
            // Process.Start may return null when no new process is started. A using over null is
            // allowed, and the popup collapses in either case. Disposing releases only the handle,
            // not the opened program.
            using (Process.Start(psi))
            {
                Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }

    private void ButtonFacebook_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_socialLinksSettings.FacebookUrl))
        {
            var psi = new ProcessStartInfo(_socialLinksSettings.FacebookUrl)
            {
                UseShellExecute = true
            };
            using (Process.Start(psi))
            {
                Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }

    private void ButtonInstagram_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_socialLinksSettings.InstagramUrl))
        {
            var psi = new ProcessStartInfo(_socialLinksSettings.InstagramUrl)
            {
                UseShellExecute = true
            };
            using (Process.Start(psi))
            {
                Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }

    private void ButtonReddit_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_socialLinksSettings.RedditUrl))
        {
            var psi = new ProcessStartInfo(_socialLinksSettings.RedditUrl)
            {
                UseShellExecute = true
            };
            using (Process.Start(psi))
            {
                Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }

    private void ButtonTwitter_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_socialLinksSettings.TwitterUrl))
        {
            var psi = new ProcessStartInfo(_socialLinksSettings.TwitterUrl)
            {
                UseShellExecute = true
            };
            using (Process.Start(psi))
            {
                Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}

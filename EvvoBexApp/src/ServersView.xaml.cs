/*
 * Shows the server list under two tabs, Location and Favourites, and lets the user pick a server
 * or mark it with a heart. Favourite server ids are kept in a HashSet that is loaded from a text
 * file at construction and rewritten after every heart toggle. The Favourites tab is rebuilt from
 * the view model's Servers filtered by that set each time it opens. Heart glyphs are set when each
 * heart loads, changed in place on click, and re-synced across the Location tab after a removal
 * from the Favourites tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvvoBex.App;

public partial class ServersView : UserControl
{
    /// <summary>
    /// Shared by every instance and frozen in the static constructor, so they cannot be modified
    /// after creation.
    /// </summary>
    private static readonly Brush GradientBrush;
    private static readonly Brush TextSecondaryBrush;
    private static readonly Brush HeartActiveBrush;

    static ServersView()
    {
        GradientBrush = new LinearGradientBrush(
            Color.FromRgb(0x1A, 0x6D, 0xDF),
            Color.FromRgb(0x3B, 0x8A, 0xFF),
            0.0);
        GradientBrush.Freeze();
        TextSecondaryBrush = new SolidColorBrush(Color.FromRgb(0x7C, 0x7F, 0x90));
        TextSecondaryBrush.Freeze();
        HeartActiveBrush = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
        HeartActiveBrush.Freeze();
    }

    /// <summary>
    /// Recomputed on each access, one id per line.
    /// </summary>
    private static string FavouritesFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvvoBex", "favourites.txt");
    /// <summary>
    /// True while the Location tab is selected; UpdateTabs reads it to style the tabs and choose
    /// which content panel is visible.
    /// </summary>
    private bool _isLocationTab = true;
    /// <summary>
    /// The set of favourite server ids, held in memory; it is the source of truth for heart glyphs
    /// and for the favourites list.
    /// </summary>
    private readonly HashSet<string> _favouriteIds = new();
    /// <summary>
    /// Bound once as the favourites ItemsSource; RefreshFavouritesList clears and refills it in
    /// place, so the binding never has to be replaced.
    /// </summary>
    private readonly ObservableCollection<ServerInfo> _favouriteServers = new();

    public ServersView()
    {
        InitializeComponent();
        // Runs before any heart element loads, so OnHeartLoaded already sees the saved favourites.
        LoadFavourites();
        FavouritesItemsControl.ItemsSource = _favouriteServers;
        Loaded += async (_, _) =>
        {
            // DataContext is checked in Loaded rather than in the constructor, and servers are
            // fetched only while the list is still empty, so reloading the view does not fetch
            // them again.
            if (DataContext is AppViewModel vm && vm.Servers.Count == 0)
                await vm.LoadServersAsync();
        };
    }

    /// <summary>
    /// Lines are trimmed, blank lines are skipped, and the HashSet collapses duplicate ids. A
    /// missing file leaves the set empty, and any exception is swallowed.
    /// </summary>
    private void LoadFavourites()
    {
        try
        {
            if (File.Exists(FavouritesFilePath))
            {
                foreach (var id in File.ReadAllLines(FavouritesFilePath))
                {
                    if (!string.IsNullOrWhiteSpace(id))
                        _favouriteIds.Add(id.Trim());
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Overwrites the whole file with the current set, creating the folder first if needed; any
    /// exception is swallowed.
    /// </summary>
    private void SaveFavourites()
    {
        try
        {
            var dir = Path.GetDirectoryName(FavouritesFilePath)!;
            Directory.CreateDirectory(dir);
            File.WriteAllLines(FavouritesFilePath, _favouriteIds);
        }
        catch { }
    }

    /// <summary>
    /// Keeps vm.Servers order. Ids in the set that match no current server are not shown, but they
    /// stay in the set and in the file.
    /// </summary>
    private void RefreshFavouritesList()
    {
        _favouriteServers.Clear();
        if (DataContext is AppViewModel vm)
        {
            foreach (var server in vm.Servers)
            {
                if (_favouriteIds.Contains(server.Id))
                    _favouriteServers.Add(server);
            }
        }
        // Exactly one of the list and the empty-state panel is visible: with 0 favourites only the
        // empty state shows, with 1 or more only the list.
        FavouritesListScroll.Visibility = _favouriteServers.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        FavouritesEmptyState.Visibility = _favouriteServers.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnLocationTabClick(object sender, MouseButtonEventArgs e)
    {
        _isLocationTab = true;
        UpdateTabs();
    }

    private void OnFavouritesTabClick(object sender, MouseButtonEventArgs e)
    {
        _isLocationTab = false;
        // Refreshes before switching, so the list is current when it becomes visible; the Location
        // tab needs no refresh.
        RefreshFavouritesList();
        UpdateTabs();
    }

    private void UpdateTabs()
    {
        if (_isLocationTab)
        {
            LocationTabBorder.Background = GradientBrush;
            LocationIcon.Foreground = Brushes.White;
            LocationLabel.Foreground = Brushes.White;
            FavouritesTabBorder.Background = Brushes.Transparent;
            FavouritesIcon.Foreground = TextSecondaryBrush;
            FavouritesLabel.Foreground = TextSecondaryBrush;
            LocationContent.Visibility = Visibility.Visible;
            FavouritesContent.Visibility = Visibility.Collapsed;
        }
        else
        {
            LocationTabBorder.Background = Brushes.Transparent;
            LocationIcon.Foreground = TextSecondaryBrush;
            LocationLabel.Foreground = TextSecondaryBrush;
            FavouritesTabBorder.Background = GradientBrush;
            FavouritesIcon.Foreground = Brushes.White;
            FavouritesLabel.Foreground = Brushes.White;
            LocationContent.Visibility = Visibility.Collapsed;
            FavouritesContent.Visibility = Visibility.Visible;
        }
    }

    private async void OnServerClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ServerInfo server)
        {
            if (DataContext is AppViewModel vm)
            {
                // Switches the app to the Home tab before awaiting the server switch, so the
                // change of view does not wait for the connection.
                vm.CurrentTab = AppViewModel.ViewTab.Home;
                await vm.SwitchServerAsync(server);
            }
        }
    }

    private async void OnAutoSelectClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is AppViewModel vm)
        {
            vm.CurrentTab = AppViewModel.ViewTab.Home;
            // Passes null instead of a ServerInfo; the view model decides what a null server
            // means.
            await vm.SwitchServerAsync(null);
        }
    }

    /// <summary>
    /// Sets the heart's glyph and colour from the set when its element loads, using the ServerInfo
    /// found up the visual tree.
    /// </summary>
    private void OnHeartLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock tb)
        {
            var server = GetServerFromElement(tb);
            if (server == null) return;
            var isFav = _favouriteIds.Contains(server.Id);
            tb.Text = isFav ? "\uEB52" : "\uEB51";
            tb.Foreground = isFav ? HeartActiveBrush : TextSecondaryBrush;
        }
    }

    private void OnHeartClick(object sender, MouseButtonEventArgs e)
    {
        // Marks the event handled so the press does not keep routing to handlers on ancestor
        // elements.
        e.Handled = true;
        if (sender is TextBlock tb)
        {
            var server = GetServerFromElement(tb);
            if (server == null) return;

            if (_favouriteIds.Contains(server.Id))
            {
                _favouriteIds.Remove(server.Id);
                tb.Text = "\uEB51";
                tb.Foreground = TextSecondaryBrush;
            }
            else
            {
                _favouriteIds.Add(server.Id);
                tb.Text = "\uEB52";
                tb.Foreground = HeartActiveBrush;
            }
            SaveFavourites();
        }
    }

    /// <summary>
    /// Only removes, because every item on the Favourites tab is a favourite. It then rebuilds the
    /// list and re-syncs the Location hearts, whose TextBlocks are not otherwise redrawn.
    /// </summary>
    private void OnFavHeartClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is TextBlock tb)
        {
            var server = GetServerFromElement(tb);
            if (server == null) return;

            _favouriteIds.Remove(server.Id);
            SaveFavourites();
            RefreshFavouritesList();
            SyncLocationHearts();
        }
    }

    private void SyncLocationHearts()
    {
        SyncHeartsRecursive(LocationContent);
    }

    /// <summary>
    /// Walks the visual tree depth first and picks out hearts by the Tag "heart". It does not
    /// descend into a matched heart's own children.
    /// </summary>
    private void SyncHeartsRecursive(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBlock tb && tb.Tag as string == "heart")
            {
                var server = GetServerFromElement(tb);
                if (server != null)
                {
                    var isFav = _favouriteIds.Contains(server.Id);
                    tb.Text = isFav ? "\uEB52" : "\uEB51";
                    tb.Foreground = isFav ? HeartActiveBrush : TextSecondaryBrush;
                }
            }
            else
            {
                SyncHeartsRecursive(child);
            }
        }
    }

    /// <summary>
    /// Returns the DataContext of the nearest element, starting at the element itself and moving up
    /// through visual parents, that holds a ServerInfo, or null at the root.
    /// </summary>
    private static ServerInfo? GetServerFromElement(DependencyObject element)
    {
        DependencyObject? current = element;
        while (current != null)
        {
            if (current is FrameworkElement fe && fe.DataContext is ServerInfo server)
                return server;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}

/*
 * Shows the character currently browsed in the shell's view model and routes button, menu and tile
 * clicks to the ShellController. The window is hidden rather than closed: on deactivation it hides
 * unless the shell or the menu holds it open, and Closing is cancelled unless the shell is
 * exiting. UpdateCharacter re-syncs the visible buttons and the animation clip, and runs at
 * construction, on relevant model changes and on every visibility change. Hint text and the brand
 * graphic cross-fade through ShowFeedback, and a reused timer fades a character name out 1.5 s
 * after the last browse step.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AppData;
using IconRendering;
using ZenlaLor.App.ViewModels;
using ZenlaLor.App.Views;

namespace ZenlaLor.App;

public partial class MainWindow : ChromeWindow
{
    readonly ShellController shell;
    /// <summary>
    /// Created on the first Step call and reused afterwards.
    /// </summary>
    DispatcherTimer? labelFadeTimer;
    
    public MainWindow(ShellController shell)
    {
        this.shell = shell;
        InitializeComponent();
        DataContext = shell.Model;
        
        Deactivated += new(delegate
        {
            // Hiding is skipped while shell.Smoke is set, while the menu popup is open, or when
            // the window is already hidden, so MarkToggleTime runs only for a real hide.
            if(shell.Smoke || menuPopup.IsOpen || !IsVisible)
                return;
            
            Hide();
            shell.MarkToggleTime();
        });
        
        Closing += MainWindow_Closing;
        
        shell.Model.PropertyChanged += new(delegate(object? _, PropertyChangedEventArgs e)
        {
            // A null PropertyName means every property changed, so that case also triggers a
            // redraw.
            if(e.PropertyName == null || e.PropertyName == StringKeys.z())
                UpdateCharacter();
        });
        
        IsVisibleChanged += new(delegate
        {
            if(!IsVisible)
            {
                shell.Model.ClearPendingNotice();
                
                // BeginAnimation with null removes the running animation; without that, the
                // animated value would override the Opacity values set here.
                labelFadeTimer?.Stop();
                hintText.BeginAnimation(OpacityProperty, null);
                hintText.Opacity = 0;
                brandViewbox.BeginAnimation(OpacityProperty, null);
                brandViewbox.Opacity = 1;
            }
            
            // This also runs on hide, where UpdateCharacter stops the character view because
            // IsVisible is false.
            UpdateCharacter();
        });
        
        // Both tiles drive the same highlightDot. UpdateCharacter shows only one of them at a
        // time, so the dot reacts to whichever is visible.
        foreach(Button? tile in new[]
        {
            acquireButton, ownedButton
        })
        {
            tile.MouseEnter += new(delegate
            {
                DoubleAnimation glow = new(1, TimeSpan.FromMilliseconds(160));
                highlightDot.BeginAnimation(OpacityProperty, glow);
            });
            
            tile.MouseLeave += new(delegate
            {
                DoubleAnimation fade = new(0.8, TimeSpan.FromMilliseconds(220));
                highlightDot.BeginAnimation(OpacityProperty, fade);
            });
        }
        
        // The loop casts each child to Button, so any other element type in tileGrid throws
        // InvalidCastException here.
        foreach(Button tile in tileGrid.Children)
        {
            tile.MouseEnter += new(delegate
            {
                ShowFeedback(Views.Hint.GetText(tile));
            });
            
            tile.MouseLeave += new(delegate
            {
                ShowFeedback(null);
            });
        }
        
        UpdateCharacter();
    }
    
    void ShowFeedback(string? text)
    {
        // On null the old text is kept, so it stays readable while it fades out.
        if(text != null)
            hintText.Text = text;
        
        TimeSpan duration = TimeSpan.FromMilliseconds(130);
        hintText.BeginAnimation(OpacityProperty, new DoubleAnimation(text != null ? 1 : 0, duration));
        brandViewbox.BeginAnimation(OpacityProperty, new DoubleAnimation(text == null ? 1 : 0, duration));
    }
    
    void UpdateCharacter()
    {
        MainViewModel m = shell.Model;
        SpriteSheet? browsed = CharacterLookup.GetSheet(m.BrowsedCharacter);
        
        characterView.Pack = browsed;
        acquireButton.Visibility = browsed == null ? Visibility.Collapsed : Visibility.Visible;
        ownedButton.Visibility = browsed == null ? Visibility.Visible : Visibility.Collapsed;
        // The status dot follows the acquire button and appears only when a sheet exists.
        statusDot.Visibility = acquireButton.Visibility;
        
        bool built = m.A(m.BrowsedCharacter);
        // Select is shown only if a sheet exists, the character is not locked and m.A returned
        // true.
        selectButton.Visibility = browsed == null || m.CharacterLocked || !built ? Visibility.Collapsed : Visibility.Visible;
        
        if(browsed == null || !IsVisible)
        {
            characterView.Stop();
            return;
        }
        
        // When built is false, the Bc clip plays regardless of ShieldState. Any unmatched state
        // also falls back to Bc.
        characterView.PlayClip(!built ? StringKeys.Bc() : m.ShieldState switch
        {
            var s when s == StringKeys.ac() => StringKeys.BC(),
            var s when s == StringKeys.aD() => StringKeys.k(),
            var s when s == StringKeys.ad() || s == StringKeys.v() => StringKeys.BO(),
            _ => StringKeys.Bc()
        });
    }
    
    void PrevChar_Click(object s, RoutedEventArgs _)
    {
        Step(-1);
    }
    
    void NextChar_Click(object s, RoutedEventArgs _)
    {
        Step(1);
    }
    
    /// <summary>
    /// Offset is -1 or +1 from the arrow handlers.
    /// </summary>
    void Step(int offset)
    {
        shell.Model.StepBrowsedCharacter(offset);
        ShowFeedback(shell.Model.CharacterName);
        
        labelFadeTimer ??= new()
        {
            Interval = TimeSpan.FromMilliseconds(1500)
        };
        
        // Removing the handler before adding it keeps exactly one subscription, however many steps
        // occur.
        labelFadeTimer.Tick -= LabelFadeTimer_Tick;
        labelFadeTimer.Tick += LabelFadeTimer_Tick;
        // Stop then Start restarts the 1500 ms interval, so the name fades 1.5 s after the last
        // step, not the first.
        labelFadeTimer.Stop();
        labelFadeTimer.Start();
    }
    
    void LabelFadeTimer_Tick(object? _, EventArgs __)
    {
        // Stopping makes each fade fire only once per Start.
        labelFadeTimer?.Stop();
        ShowFeedback(null);
    }
    
    void Shield_Click(object s, RoutedEventArgs _)
    {
        shell.Characters.ChooseBrowsedCharacter();
    }
    
    void Square_MouseDown(object s, MouseButtonEventArgs _)
    {
        shell.ShowHome();
    }
    
    protected override void CloseWindow()
    {
        Hide();
    }
    
    void MainWindow_Closing(object? _, CancelEventArgs e)
    {
        // Only an exit started by the shell lets the close proceed; every other close is turned
        // into a hide.
        if(!shell.Exiting)
        {
            e.Cancel = true;
            Hide();
        }
    }
    
    void Menu_Click(object s, RoutedEventArgs _)
    {
        menuPopup.IsOpen = !menuPopup.IsOpen;
    }

    void CloseMenu()
    {
        menuPopup.IsOpen = false;
    }
    
    void UnlockChar_Click(object s, RoutedEventArgs _)
    {
        shell.RunQuickScan();
    }
    
    void Power_Click(object s, RoutedEventArgs _)
    {
        // A locked character sends the user home instead of acting on the shield state.
        if(shell.Model.CharacterLocked)
        {
            shell.ShowHome();
            return;
        }
        
        string state = shell.Model.ShieldState;
        
        if(state == StringKeys.aD())
        {
            // The window hides before the prompt starts; the returned task is not awaited.
            Hide();
            shell.PromptThreatsAsync();
        }
        else if(state == StringKeys.ad())
        {
            shell.Navigate(StringKeys.BM());
        }
        else
        {
            shell.Navigate(StringKeys.S());
        }
    }
    
    void MenuHelp_Click(object _, RoutedEventArgs __)
    {
        CloseMenu();
        shell.Navigate(StringKeys.BL());
    }
    
    void OpenLink_Click(object s, RoutedEventArgs _)
    {
        CloseMenu();
        Hide();
        ShellController.OpenUrl(StringKeys.Bo());
    }
    
    void NavigatePrimary_Click(object s, RoutedEventArgs _)
    {
        shell.Navigate(StringKeys.Bl());
    }
    
    void NavigateSecondary_Click(object s, RoutedEventArgs _)
    {
        shell.Navigate(StringKeys.BM());
    }
    
    void MenuEdition_Click(object s, RoutedEventArgs _)
    {
        CloseMenu();
        shell.ShowSettings(StringKeys.Bn());
    }
    
    void Home_Click(object s, RoutedEventArgs _)
    {
        shell.ShowHome();
    }
    
    void SettingsArea_MouseUp(object s, MouseButtonEventArgs _)
    {
        shell.ShowSettings(StringKeys.r());
    }
    
    void MenuFolder_Click(object s, RoutedEventArgs _)
    {
        CloseMenu();
        // CanExecute is checked first, so a disabled command is silently ignored.
        if(shell.Model.FolderCommand.CanExecute(null))
            shell.Model.FolderCommand.Execute(null);
    }
    
    void MenuFile_Click(object s, RoutedEventArgs _)
    {
        CloseMenu();
        if(shell.Model.FileCommand.CanExecute(null))
            shell.Model.FileCommand.Execute(null);
    }
    
    void MenuFullScan_Click(object s, RoutedEventArgs _)
    {
        CloseMenu();
        shell.RunFullScan();
    }
    
    void MenuAbout_Click(object s, RoutedEventArgs _)
    {
        CloseMenu();
        shell.ShowAbout();
    }
    
    void MenuExit_Click(object s, RoutedEventArgs _)
    {
        CloseMenu();
        // Hiding comes before the confirmation. The call is not awaited, so the handler returns
        // while the confirmation is still pending.
        Hide();
        shell.ConfirmExitAsync();
    }
}
